/*
 * Mounts equipment under per-slot scene anchors, from asset bundles, local image files or glTF
 * files, and then handles each mounted object's transform, colours and teardown. Each slot holds
 * an ordered list of subslots, stored as four parallel lists: instances, baseline transforms,
 * colour targets and bundle ids. PrepareMount creates these lists, InsertMount fills them and
 * UnmountAt shrinks them, always together. Content either goes straight into a subslot through the
 * Mount methods, or is staged inactive by the Stage methods and placed later with PlaceStaged.
 * Bundles are shared by id through a reference table and cached on disk, as plain files or as
 * per-scope encrypted containers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Slots;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    public sealed class UnityGearMounter : IGearMounter
    {
        /// <summary>
        /// Snapshot of a mount's local pose, taken after any initial override. ApplyTransform
        /// treats it as the baseline that deltas are applied to, and SetLiveTransform replaces it.
        /// </summary>
        private readonly struct InitialTransform
        {
            public readonly Vector3 LocalPosition;
            public readonly Quaternion LocalRotation;
            public readonly Vector3 LocalScale;

            public InitialTransform(Transform t)
            {
                LocalPosition = t.localPosition;
                LocalRotation = t.localRotation;
                LocalScale = t.localScale;
            }
        }

        /// <summary>
        /// Everything that can be coloured on one mount. Descriptors and Targets are index-aligned,
        /// so descriptor i is recoloured through Targets[i]. MatGroups maps a hair material name to
        /// every material instance with that name.
        /// </summary>
        private sealed class ColorableSet
        {
            public ColorableDescriptor[] Descriptors;
            public ColorTarget[] Targets;
            public Dictionary<string, List<Material>> MatGroups;
        }

        /// <summary>
        /// A mount that is built and inactive but not yet in any subslot. It carries the same
        /// baseline and colour data that InsertMount needs, so placing it later does not rediscover
        /// anything.
        /// </summary>
        private sealed class StagedEntry
        {
            public string SlotKey;
            public GameObject Instance;
            public string BundleId;
            public InitialTransform Initial;
            public ColorableSet Colorables;
        }

        /// <summary>
        /// Each single-argument constructor fixes Kind from the component type. The (kind, key)
        /// form is used for the three hair kinds, which reach their materials through the set's
        /// MatGroups by key rather than holding a material.
        /// </summary>
        private readonly struct ColorTarget
        {
            public readonly ColorableKind Kind;
            public readonly Image Image;
            public readonly RawImage RawImage;
            public readonly Material Material;
            public readonly string MatGroupKey;

            public ColorTarget(Image image) { Kind = ColorableKind.AvatarImage; Image = image; RawImage = null; Material = null; MatGroupKey = null; }
            public ColorTarget(RawImage rawImage) { Kind = ColorableKind.FaceImage; Image = null; RawImage = rawImage; Material = null; MatGroupKey = null; }
            public ColorTarget(Material material) { Kind = ColorableKind.AvatarImage3d; Image = null; RawImage = null; Material = material; MatGroupKey = null; }
            public ColorTarget(ColorableKind kind, string matGroupKey) { Kind = kind; Image = null; RawImage = null; Material = null; MatGroupKey = matGroupKey; }
        }

        /// <summary>
        /// Result of a successful PrepareMount, which so far only carries the resolved anchor
        /// transform.
        /// </summary>
        private readonly struct MountPrep
        {
            public readonly Transform Anchor;
            public MountPrep(Transform anchor) { Anchor = anchor; }
        }

        private readonly SlotAnchors _anchors;
        private readonly ILogger _logger;
        private readonly string _cacheDir;
        private readonly PresignedBundleFetcher _bundleFetcher;
        private readonly EncryptedBundleLoader _encryptedBundles;
        private readonly string _cacheScope;
        /// <summary>
        /// These four dictionaries share slot keys, and their lists must stay the same length and
        /// in the same order. Index i in each one describes subslot i of that slot.
        /// </summary>
        private readonly Dictionary<string, List<GameObject>> _mountedInstances = new Dictionary<string, List<GameObject>>();
        private readonly Dictionary<string, List<InitialTransform>> _initialTransforms = new Dictionary<string, List<InitialTransform>>();
        private readonly Dictionary<string, List<ColorableSet>> _colorables = new Dictionary<string, List<ColorableSet>>();
        private readonly Dictionary<string, List<string>> _bundleIds = new Dictionary<string, List<string>>();
        /// <summary>
        /// glTF hosts are keyed by their root object so that DestroyMount can dispose the matching
        /// import instead of treating the host as bundle content.
        /// </summary>
        private readonly Dictionary<GameObject, GLTFast.GltfImport> _gltfImports = new Dictionary<GameObject, GLTFast.GltfImport>();
        private readonly BundleReferenceTable _loadedBundles = new BundleReferenceTable();
        /// <summary>
        /// Staged entries waiting for PlaceStaged, keyed by the id handed out in StagedMount. Ids
        /// come from _nextStagedId, which is pre-incremented, so the first id is 1.
        /// </summary>
        private readonly Dictionary<int, StagedEntry> _staged = new Dictionary<int, StagedEntry>();
        private int _nextStagedId;

        public UnityGearMounter(SlotAnchors anchors, PresignedBundleFetcher bundleFetcher, EncryptedBundleLoader encryptedBundles, string cacheScope, ILogger logger)
        {
            _anchors = anchors;
            _logger = logger;
            _bundleFetcher = bundleFetcher;
            _encryptedBundles = encryptedBundles;
            // An empty scope falls back to a fixed label so container file names always have a
            // scope segment.
            _cacheScope = string.IsNullOrEmpty(cacheScope) ? "nobind" : cacheScope;
            _cacheDir = Path.Combine(Application.persistentDataPath, "AssetBundleCache");
            // A failure here is only logged. Later cache reads miss, and cache writes fail and are
            // logged in TryWriteCache, so loading still works without caching.
            try { Directory.CreateDirectory(_cacheDir); }
            catch (Exception ex) { _logger.LogWarning("[UnityGearMounter] Failed to create cache dir '" + _cacheDir + "': " + ex.Message); }
        }

        /// <summary>
        /// Checks the slot and index before acquiring the bundle, so a bad index never fetches
        /// anything. It then instantiates the first GameObject asset in the bundle under the anchor
        /// and registers it at subslotIndex, which may replace an existing mount there.
        /// </summary>
        public async Task<Result<bool>> MountAsync(string slotKey, int subslotIndex, BundleRef bundleRef, IReadOnlyDictionary<string, string> colorOverrides = null, TransformOverride? initialOverride = null)
        {
            Result<MountPrep> prepResult = PrepareMount(slotKey, subslotIndex);
            if (!prepResult.IsSuccess) return Result<bool>.Fail(prepResult.Error);

            Result<AssetBundle> bundleResult = await AcquireBundleAsync(bundleRef);
            if (!bundleResult.IsSuccess) return Result<bool>.Fail(bundleResult.Error);

            AssetBundle bundle = bundleResult.Value;
            GameObject instance = null;
            bool registered = false;
            try
            {
                // Asset order is whatever GetAllAssetNames returns; the first name that loads as a
                // GameObject is used and the rest are ignored.
                foreach (string assetName in bundle.GetAllAssetNames())
                {
                    GameObject candidate = bundle.LoadAsset<GameObject>(assetName);
                    if (candidate != null) { instance = candidate; break; }
                }
                if (instance == null) return Result<bool>.Fail("AssetBundle contains no GameObject.");

                GameObject clone = Object.Instantiate(instance, prepResult.Value.Anchor);
                // The override is applied before RegisterMount captures the baseline, so later
                // ApplyTransform deltas are measured from the overridden pose, not from the
                // prefab's pose.
                ApplyInitialOverride(clone.transform, initialOverride);
                clone.gameObject.SetActive(true);
                RegisterMount(slotKey, subslotIndex, clone, bundleRef.Id, colorOverrides);
                registered = true;
            }
            finally
            {
                // Runs on the no-GameObject return and on any exception, giving back the bundle
                // reference this call acquired. After a successful registration the mount owns
                // that reference instead.
                if (!registered) ReleaseBundle(bundleRef.Id);
            }
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Same flow as MountAsync, but needs only a valid anchor, not a subslot index. The clone
        /// is left inactive and parked in _staged until PlaceStaged chooses its subslot.
        /// </summary>
        public async Task<Result<StagedMount>> StageAsync(string slotKey, BundleRef bundleRef, IReadOnlyDictionary<string, string> colorOverrides = null, TransformOverride? initialOverride = null)
        {
            Result<Transform> anchorResult = ResolveAnchor(slotKey);
            if (!anchorResult.IsSuccess) return Result<StagedMount>.Fail(anchorResult.Error);

            Result<AssetBundle> bundleResult = await AcquireBundleAsync(bundleRef);
            if (!bundleResult.IsSuccess) return Result<StagedMount>.Fail(bundleResult.Error);

            AssetBundle bundle = bundleResult.Value;
            GameObject instance = null;
            StagedMount staged = default;
            bool registered = false;
            try
            {
                foreach (string assetName in bundle.GetAllAssetNames())
                {
                    GameObject candidate = bundle.LoadAsset<GameObject>(assetName);
                    if (candidate != null) { instance = candidate; break; }
                }
                if (instance == null) return Result<StagedMount>.Fail("AssetBundle contains no GameObject.");

                GameObject clone = Object.Instantiate(instance, anchorResult.Value);
                ApplyInitialOverride(clone.transform, initialOverride);
                // Deactivated before Stage runs, so the staged object is never visible while it
                // waits to be placed.
                clone.SetActive(false);
                staged = Stage(slotKey, clone, bundleRef.Id, colorOverrides);
                registered = true;
            }
            finally
            {
                // Keeps the bundle reference count balanced when staging fails; once staged, the
                // entry's BundleId carries the reference until the mount is destroyed.
                if (!registered) ReleaseBundle(bundleRef.Id);
            }
            return Result<StagedMount>.Ok(staged);
        }

        /// <summary>
        /// Replaces position, Euler rotation and scale outright rather than adding to them. A null
        /// override leaves the prefab's own pose in place.
        /// </summary>
        private static void ApplyInitialOverride(Transform t, TransformOverride? initialOverride)
        {
            if (initialOverride == null) return;
            TransformOverride o = initialOverride.Value;
            t.localPosition = new Vector3(o.Position.X, o.Position.Y, o.Position.Z);
            t.localEulerAngles = new Vector3(o.Rotation.X, o.Rotation.Y, o.Rotation.Z);
            t.localScale = new Vector3(o.Scale.X, o.Scale.Y, o.Scale.Z);
        }

        /// <summary>
        /// The work here is synchronous; the result is only wrapped in a completed Task to match
        /// the async interface. Image hosts are registered with a null bundle id, so DestroyMount
        /// later frees their texture along with the object.
        /// </summary>
        public Task<Result<bool>> MountImageFileAsync(string slotKey, int subslotIndex, string filePath)
        {
            Result<MountPrep> prepResult = PrepareMount(slotKey, subslotIndex);
            if (!prepResult.IsSuccess) return Task.FromResult(Result<bool>.Fail(prepResult.Error));
            Result<GameObject> host = BuildImageHost(prepResult.Value.Anchor, filePath);
            if (!host.IsSuccess) return Task.FromResult(Result<bool>.Fail(host.Error));
            RegisterMount(slotKey, subslotIndex, host.Value, bundleId: null, colorOverrides: null);
            return Task.FromResult(Result<bool>.Ok(true));
        }

        /// <summary>
        /// Builds the image host at the slot anchor, deactivates it and stages it, without touching
        /// any subslot list until PlaceStaged.
        /// </summary>
        public Task<Result<StagedMount>> StageImageFileAsync(string slotKey, string filePath)
        {
            Result<Transform> anchorResult = ResolveAnchor(slotKey);
            if (!anchorResult.IsSuccess) return Task.FromResult(Result<StagedMount>.Fail(anchorResult.Error));
            Result<GameObject> host = BuildImageHost(anchorResult.Value, filePath);
            if (!host.IsSuccess) return Task.FromResult(Result<StagedMount>.Fail(host.Error));
            host.Value.SetActive(false);
            return Task.FromResult(Result<StagedMount>.Ok(Stage(slotKey, host.Value, bundleId: null, colorOverrides: null)));
        }

        // Builds a world-space Canvas host holding a RawImage for a local equipment image. Preserves aspect
        // ratio and returns a failure when the file is missing or is not a decodable image.
        private static Result<GameObject> BuildImageHost(Transform anchor, string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return Result<GameObject>.Fail("filePath is required.");
            if (!File.Exists(filePath)) return Result<GameObject>.Fail("Image file not found: " + filePath);

            byte[] bytes;
            try { bytes = File.ReadAllBytes(filePath); }
            catch (Exception ex) { return Result<GameObject>.Fail("Failed to read image: " + ex.Message); }

            // The 2x2 size is only a starting size. LoadImage resizes the texture to the decoded
            // image, and the texture is destroyed if decoding fails.
            Texture2D texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, bytes))
            {
                Object.Destroy(texture);
                return Result<GameObject>.Fail("Texture2D.LoadImage failed.");
            }

            GameObject host = new GameObject(Path.GetFileNameWithoutExtension(filePath));
            host.transform.SetParent(anchor, false);
            Canvas canvas = host.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            GameObject imageGo = new GameObject("RawImage");
            RectTransform rect = imageGo.AddComponent<RectTransform>();
            rect.SetParent(host.transform, false);
            // The rect is sized in texture pixels, so a 512x256 image gives a 512x256 rect with
            // the same 2:1 shape, centred on the host by the 0.5 anchors and pivot.
            rect.sizeDelta = new Vector2(texture.width, texture.height);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            RawImage raw = imageGo.AddComponent<RawImage>();
            raw.texture = texture;

            host.transform.localScale = Vector3.one;
            return Result<GameObject>.Ok(host);
        }

        /// <summary>
        /// Async only because glTF loading is. The host is registered with no bundle id, and
        /// DestroyMount recognises it through _gltfImports.
        /// </summary>
        public async Task<Result<bool>> MountGltfFileAsync(string slotKey, int subslotIndex, string filePath)
        {
            Result<MountPrep> prepResult = PrepareMount(slotKey, subslotIndex);
            if (!prepResult.IsSuccess) return Result<bool>.Fail(prepResult.Error);

            Result<GameObject> host = await LoadGltfHostAsync(prepResult.Value.Anchor, filePath);
            if (!host.IsSuccess) return Result<bool>.Fail(host.Error);
            RegisterMount(slotKey, subslotIndex, host.Value, bundleId: null, colorOverrides: null);
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Stages a glTF host inactive at the slot anchor. The import stays in _gltfImports while
        /// the host is staged, so destroying the host on a failed PlaceStaged still disposes it.
        /// </summary>
        public async Task<Result<StagedMount>> StageGltfFileAsync(string slotKey, string filePath)
        {
            Result<Transform> anchorResult = ResolveAnchor(slotKey);
            if (!anchorResult.IsSuccess) return Result<StagedMount>.Fail(anchorResult.Error);

            Result<GameObject> host = await LoadGltfHostAsync(anchorResult.Value, filePath);
            if (!host.IsSuccess) return Result<StagedMount>.Fail(host.Error);
            host.Value.SetActive(false);
            return Result<StagedMount>.Ok(Stage(slotKey, host.Value, bundleId: null, colorOverrides: null));
        }

        // Loads a glTF / binary-glTF file under Anchors/<slot> via GLTFast. The import is disposed on
        // failure; on success it's held in _gltfImports until UnmountAt or destruction.
        private async Task<Result<GameObject>> LoadGltfHostAsync(Transform anchor, string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return Result<GameObject>.Fail("filePath is required.");
            if (!File.Exists(filePath)) return Result<GameObject>.Fail("glTF file not found: " + filePath);

            GLTFast.GltfImport import = new GLTFast.GltfImport();
            GameObject host = null;
            bool kept = false;
            // The kept flag decides cleanup. Any early return or exception before it is set
            // destroys the partial host and disposes the import.
            try
            {
                var loadOk = await import.LoadFile(filePath);
                if (!loadOk) return Result<GameObject>.Fail("glTF load failed: " + filePath);

                host = new GameObject(Path.GetFileNameWithoutExtension(filePath));
                host.transform.SetParent(anchor, false);

                var instOk = await import.InstantiateMainSceneAsync(host.transform);
                if (!instOk) return Result<GameObject>.Fail("glTF instantiation failed.");

                // Recording the import here lets DestroyMount dispose it together with the host
                // later.
                _gltfImports[host] = import;
                kept = true;
                return Result<GameObject>.Ok(host);
            }
            finally
            {
                if (!kept)
                {
                    if (host != null) Object.Destroy(host);
                    import.Dispose();
                }
            }
        }

        /// <summary>
        /// The slot key is first turned into an anchor key by SlotRegistry. A missing SlotAnchors
        /// or an unknown anchor both give the same failure.
        /// </summary>
        private Result<Transform> ResolveAnchor(string slotKey)
        {
            Transform anchor = _anchors != null ? _anchors.GetAnchor(SlotRegistry.AnchorKey(slotKey)) : null;
            if (anchor == null) return Result<Transform>.Fail("No scene anchor configured for slot '" + slotKey + "'.");
            return Result<Transform>.Ok(anchor);
        }

        /// <summary>
        /// Makes sure all four parallel lists exist for the slot, then checks the index against the
        /// current count. Valid indices run from 0 to count inclusive: with 2 mounts, 0 and 1
        /// replace, 2 appends, and 3 or -1 fails.
        /// </summary>
        private Result<MountPrep> PrepareMount(string slotKey, int subslotIndex)
        {
            Result<Transform> anchorResult = ResolveAnchor(slotKey);
            if (!anchorResult.IsSuccess) return Result<MountPrep>.Fail(anchorResult.Error);

            // The lists are created even when the index check then fails, so a rejected call can
            // still leave empty lists behind for the slot.
            if (!_mountedInstances.TryGetValue(slotKey, out List<GameObject> list))
            {
                list = new List<GameObject>();
                _mountedInstances[slotKey] = list;
            }
            if (!_initialTransforms.ContainsKey(slotKey)) _initialTransforms[slotKey] = new List<InitialTransform>();
            if (!_colorables.ContainsKey(slotKey)) _colorables[slotKey] = new List<ColorableSet>();
            if (!_bundleIds.ContainsKey(slotKey)) _bundleIds[slotKey] = new List<string>();

            if (subslotIndex < 0 || subslotIndex > list.Count)
            {
                return Result<MountPrep>.Fail(
                    $"Subslot index {subslotIndex} out of range for slot '{slotKey}' (count={list.Count}).");
            }
            return Result<MountPrep>.Ok(new MountPrep(anchorResult.Value));
        }

        /// <summary>
        /// The entry is removed before anything else, so a second call with the same StagedMount
        /// fails instead of placing the object twice.
        /// </summary>
        public Result<bool> PlaceStaged(StagedMount staged, int subslotIndex)
        {
            if (!_staged.TryGetValue(staged.Id, out StagedEntry entry))
                return Result<bool>.Fail($"Staged mount {staged.Id} is not waiting to be placed.");
            _staged.Remove(staged.Id);

            Result<MountPrep> prepResult = PrepareMount(entry.SlotKey, subslotIndex);
            if (!prepResult.IsSuccess)
            {
                // If the index is rejected the staged object cannot go anywhere, so it is
                // destroyed here. That also releases its bundle reference or disposes its glTF
                // import.
                DestroyMount(entry.Instance, entry.BundleId);
                return Result<bool>.Fail(prepResult.Error);
            }

            InsertMount(entry.SlotKey, subslotIndex, entry.Instance, entry.BundleId, entry.Initial, entry.Colorables);
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Applies the capture layer and snapshots the pose and colour targets now, while the
        /// object is inactive, so PlaceStaged only has to insert it.
        /// </summary>
        private StagedMount Stage(string slotKey, GameObject instance, string bundleId, IReadOnlyDictionary<string, string> colorOverrides)
        {
            ApplyCaptureLayer(slotKey, instance);
            int id = ++_nextStagedId;
            _staged[id] = new StagedEntry
            {
                SlotKey = slotKey,
                Instance = instance,
                BundleId = bundleId,
                Initial = new InitialTransform(instance.transform),
                Colorables = DiscoverColorables(instance, colorOverrides)
            };
            return new StagedMount(id, slotKey);
        }

        /// <summary>
        /// The capture layer is applied before the snapshots, and it may add a Canvas. Colour
        /// discovery then sees the final hierarchy.
        /// </summary>
        private void RegisterMount(string slotKey, int subslotIndex, GameObject instance, string bundleId, IReadOnlyDictionary<string, string> colorOverrides)
        {
            ApplyCaptureLayer(slotKey, instance);
            InitialTransform initial = new InitialTransform(instance.transform);
            ColorableSet colorSet = DiscoverColorables(instance, colorOverrides);
            InsertMount(slotKey, subslotIndex, instance, bundleId, initial, colorSet);
        }

        /// <summary>
        /// Expects PrepareMount to have run, so all four lists exist and the index is between 0 and
        /// count. At count the new mount is appended; below count the old occupant is destroyed and
        /// every list slot is overwritten in place.
        /// </summary>
        private void InsertMount(string slotKey, int subslotIndex, GameObject instance, string bundleId, InitialTransform initial, ColorableSet colorSet)
        {
            List<GameObject> list = _mountedInstances[slotKey];
            List<InitialTransform> transforms = _initialTransforms[slotKey];
            List<ColorableSet> colors = _colorables[slotKey];
            List<string> bundles = _bundleIds[slotKey];

            if (subslotIndex < list.Count)
            {
                GameObject existing = list[subslotIndex];
                // The old mount's own bundle id is passed, so replacing a bundle mount releases
                // that bundle's reference and not the new one's.
                if (existing != null) DestroyMount(existing, bundles[subslotIndex]);
            }

            if (subslotIndex == list.Count)
            {
                list.Add(instance);
                transforms.Add(initial);
                colors.Add(colorSet);
                bundles.Add(bundleId);
            }
            else
            {
                list[subslotIndex] = instance;
                transforms[subslotIndex] = initial;
                colors[subslotIndex] = colorSet;
                bundles[subslotIndex] = bundleId;
            }
        }

        /// <summary>
        /// Out-of-range or unknown slots are ignored. Removing shifts later subslots down: with
        /// mounts at 0, 1 and 2, unmounting 1 leaves the former 2 at index 1 in all four lists.
        /// </summary>
        public void UnmountAt(string slotKey, int subslotIndex)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out List<GameObject> list)) return;
            if (subslotIndex < 0 || subslotIndex >= list.Count) return;

            string bundleId = null;
            // The bundle id is read before the instance is destroyed, because DestroyMount needs
            // it to release the right reference.
            if (_bundleIds.TryGetValue(slotKey, out List<string> bundles) && subslotIndex < bundles.Count)
                bundleId = bundles[subslotIndex];

            GameObject instance = list[subslotIndex];
            if (instance != null) { DestroyMount(instance, bundleId); instance = null; }
            list.RemoveAt(subslotIndex);

            if (_initialTransforms.TryGetValue(slotKey, out List<InitialTransform> transforms) && subslotIndex < transforms.Count)
                transforms.RemoveAt(subslotIndex);

            if (_colorables.TryGetValue(slotKey, out List<ColorableSet> colors) && subslotIndex < colors.Count)
                colors.RemoveAt(subslotIndex);

            // bundles is null when the slot has no bundle-id list; the TryGetValue above leaves it
            // at its default.
            if (bundles != null && subslotIndex < bundles.Count) bundles.RemoveAt(subslotIndex);
        }

        /// <summary>
        /// Only toggles the GameObject. Transforms, colours and bundle references are unchanged,
        /// and an invalid slot or index does nothing.
        /// </summary>
        public void SetMountActive(string slotKey, int subslotIndex, bool active)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out List<GameObject> list)) return;
            if (subslotIndex < 0 || subslotIndex >= list.Count) return;
            GameObject go = list[subslotIndex];
            if (go != null) go.SetActive(active);
        }

        /// <summary>
        /// Sets the pose from the stored baseline plus the delta, so repeated calls with the same
        /// delta give the same pose instead of drifting. It silently does nothing when the subslot
        /// or its baseline is missing.
        /// </summary>
        public void ApplyTransform(string slotKey, int subslotIndex, TransformDelta delta)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out List<GameObject> list)) return;
            if (subslotIndex < 0 || subslotIndex >= list.Count) return;
            GameObject instance = list[subslotIndex];
            if (instance == null) return;
            if (!_initialTransforms.TryGetValue(slotKey, out List<InitialTransform> initials)) return;
            if (subslotIndex >= initials.Count) return;
            InitialTransform initial = initials[subslotIndex];

            Transform t = instance.transform;
            // The position delta is added to the baseline position on each axis.
            t.localPosition = initial.LocalPosition + new Vector3(
                delta.PositionPercent.X / 100f * 100f,
                delta.PositionPercent.Y / 100f * 100f,
                delta.PositionPercent.Z / 100f * 100f);
            // The delta rotation is applied after the baseline rotation, so the Euler angles act
            // in the object's own baseline frame.
            t.localRotation = initial.LocalRotation * Quaternion.Euler(
                delta.RotationDegrees.X,
                delta.RotationDegrees.Y,
                delta.RotationDegrees.Z);
            // Each axis goes through SignMagnitudeFactor. A baseline scale of 2 with factor 3
            // gives 6, with factor -2 gives 1, and with factor 0.5 stays 2.
            t.localScale = new Vector3(
                initial.LocalScale.x * SignMagnitudeFactor(delta.ScaleFactor.X),
                initial.LocalScale.y * SignMagnitudeFactor(delta.ScaleFactor.Y),
                initial.LocalScale.z * SignMagnitudeFactor(delta.ScaleFactor.Z));
        }

        /// <summary>
        /// Reads the pose as it is now, including any ApplyTransform or SetLiveTransform changes.
        /// Unity reports localEulerAngles in its own normalised form, which can differ from the
        /// angles that were set while describing the same rotation.
        /// </summary>
        public TransformOverride? GetLiveTransform(string slotKey, int subslotIndex)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out List<GameObject> list)) return null;
            if (subslotIndex < 0 || subslotIndex >= list.Count) return null;
            GameObject instance = list[subslotIndex];
            if (instance == null) return null;
            Transform t = instance.transform;
            return new TransformOverride(
                new AxisVec3(t.localPosition.x, t.localPosition.y, t.localPosition.z),
                new AxisVec3(t.localEulerAngles.x, t.localEulerAngles.y, t.localEulerAngles.z),
                new AxisVec3(t.localScale.x, t.localScale.y, t.localScale.z));
        }

        /// <summary>
        /// Writes an absolute pose, in the same shape GetLiveTransform returns, and then re-bases
        /// the subslot on it.
        /// </summary>
        public void SetLiveTransform(string slotKey, int subslotIndex, TransformOverride transform)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out List<GameObject> list)) return;
            if (subslotIndex < 0 || subslotIndex >= list.Count) return;
            GameObject instance = list[subslotIndex];
            if (instance == null) return;

            Transform t = instance.transform;
            t.localPosition = new Vector3(transform.Position.X, transform.Position.Y, transform.Position.Z);
            t.localEulerAngles = new Vector3(transform.Rotation.X, transform.Rotation.Y, transform.Rotation.Z);
            t.localScale = new Vector3(transform.Scale.X, transform.Scale.Y, transform.Scale.Z);

            // ApplyTransform steers relative to the stored baseline, so make the just-edited
            // pose the new baseline instead of letting it snap back on the next pose change.
            if (_initialTransforms.TryGetValue(slotKey, out List<InitialTransform> initials) && subslotIndex < initials.Count)
                initials[subslotIndex] = new InitialTransform(t);
        }

        /// <summary>
        /// Returns the set's own descriptor array. Each descriptor's index is the colorIndex that
        /// ApplyColor expects.
        /// </summary>
        public IReadOnlyList<ColorableDescriptor> GetColorables(string slotKey, int subslotIndex)
        {
            if (!_colorables.TryGetValue(slotKey, out List<ColorableSet> list)) return Array.Empty<ColorableDescriptor>();
            if (subslotIndex < 0 || subslotIndex >= list.Count) return Array.Empty<ColorableDescriptor>();
            return list[subslotIndex].Descriptors;
        }

        /// <summary>
        /// Looks up the target by colorIndex and applies the colour according to its kind. Any
        /// invalid slot, subslot or colour index is ignored.
        /// </summary>
        public void ApplyColor(string slotKey, int subslotIndex, int colorIndex, Rgba color)
        {
            if (!_colorables.TryGetValue(slotKey, out List<ColorableSet> list)) return;
            if (subslotIndex < 0 || subslotIndex >= list.Count) return;
            ColorableSet set = list[subslotIndex];
            if (colorIndex < 0 || colorIndex >= set.Targets.Length) return;

            ColorTarget target = set.Targets[colorIndex];
            Color c = new Color(color.R, color.G, color.B, color.A);
            switch (target.Kind)
            {
                case ColorableKind.AvatarImage:
                    if (target.Image != null) target.Image.color = c;
                    break;
                case ColorableKind.FaceImage:
                    if (target.RawImage != null) target.RawImage.color = c;
                    break;
                case ColorableKind.AvatarImage3d:
                    if (target.Material != null)
                    {
                        // Materials exposing _Color take it through Material.color; otherwise
                        // _BaseColor is written, matching the property DiscoverColorables read the
                        // original colour from.
                        if (target.Material.HasProperty("_Color")) target.Material.color = c;
                        else target.Material.SetColor("_BaseColor", c);
                    }
                    break;
                case ColorableKind.HairMaterial:
                    // The hair kinds recolour every material in the named group at once, each
                    // through its own shader property.
                    SetMatGroup(set, target.MatGroupKey, "_DyeColor", c);
                    break;
                case ColorableKind.HairRootColor:
                    SetMatGroup(set, target.MatGroupKey, "_RootColor", c);
                    break;
                case ColorableKind.HairTipColor:
                    SetMatGroup(set, target.MatGroupKey, "_TipColor", c);
                    break;
            }
        }

        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so hair colours are always written
        /// opaque whatever alpha was passed in. DiscoverColorables also reports these entries with
        /// alpha 1.
        /// </summary>
        private static void SetMatGroup(ColorableSet set, string key, string property, Color color)
        {
            if (set.MatGroups == null) return;
            if (!set.MatGroups.TryGetValue(key, out List<Material> mats)) return;
            Color noAlpha = new Color(color.r, color.g, color.b);
            foreach (Material m in mats)
            {
                if (m != null) m.SetColor(property, noAlpha);
            }
        }

        /// <summary>
        /// Builds one flat colour list in a fixed order: Images, then RawImages, then generic 3D
        /// materials, then three entries per hair group. For example, 2 images, 1 raw image, 3
        /// materials and 2 hair groups give 12 entries, and the second hair group's Dye, Root and
        /// Tip sit at indices 9, 10 and 11.
        /// </summary>
        private static ColorableSet DiscoverColorables(GameObject root, IReadOnlyDictionary<string, string> colorOverrides)
        {
            // Passing true includes inactive children, which matters for staged mounts because
            // their whole hierarchy is inactive.
            Image[] images = root.GetComponentsInChildren<Image>(true);
            RawImage[] rawImages = root.GetComponentsInChildren<RawImage>(true);
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            Dictionary<string, List<Material>> hairGroups = new Dictionary<string, List<Material>>();
            List<string> hairGroupOrder = new List<string>();
            List<Material> generic3d = new List<Material>();
            foreach (Renderer r in renderers)
            {
                // Renderer.materials returns this renderer's own material instances, so
                // recolouring them does not change the shared materials inside the bundle.
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    // Materials with this name prefix are grouped by full name in first-seen
                    // order. Materials sharing a name across renderers end up in one group and are
                    // recoloured together.
                    if (m.name.StartsWith("garvolin_3way_hair"))
                    {
                        if (!hairGroups.TryGetValue(m.name, out List<Material> group))
                        {
                            group = new List<Material>();
                            hairGroups[m.name] = group;
                            hairGroupOrder.Add(m.name);
                        }
                        group.Add(m);
                    }
                    else if (m.HasProperty("_Color") || m.HasProperty("_BaseColor"))
                    {
                        generic3d.Add(m);
                    }
                }
            }

            // Each hair group adds three entries (dye, root, tip), hence the factor of three;
            // index must reach exactly total by the end.
            int total = images.Length + rawImages.Length + generic3d.Count + hairGroupOrder.Count * 3;
            ColorableDescriptor[] descriptors = new ColorableDescriptor[total];
            ColorTarget[] targets = new ColorTarget[total];
            int index = 0;

            for (int idx = 0; idx < images.Length; idx++)
            {
                Image image = images[idx];
                Color c = image.color;
                string raw = NameOf(image);
                descriptors[index] = new ColorableDescriptor(index, raw, ResolveName(raw, colorOverrides), ColorableKind.AvatarImage, new Rgba(c.r, c.g, c.b, c.a));
                targets[index] = new ColorTarget(image);
                index++;
            }
            for (int idx = 0; idx < rawImages.Length; idx++)
            {
                RawImage raw = rawImages[idx];
                Color c = raw.color;
                string rawName = NameOf(raw);
                descriptors[index] = new ColorableDescriptor(index, rawName, ResolveName(rawName, colorOverrides), ColorableKind.FaceImage, new Rgba(c.r, c.g, c.b, c.a));
                targets[index] = new ColorTarget(raw);
                index++;
            }
            for (int idx = 0; idx < generic3d.Count; idx++)
            {
                Material m = generic3d[idx];
                Color c = m.HasProperty("_Color") ? m.color : m.GetColor("_BaseColor");
                string rawName = m.name;
                descriptors[index] = new ColorableDescriptor(index, rawName, ResolveName(rawName, colorOverrides), ColorableKind.AvatarImage3d, new Rgba(c.r, c.g, c.b, c.a));
                targets[index] = new ColorTarget(m);
                index++;
            }
            for (int idx = 0; idx < hairGroupOrder.Count; idx++)
            {
                string key = hairGroupOrder[idx];
                // The group's first material supplies the starting colours; the others are assumed
                // to match it.
                Material first = hairGroups[key][0];
                Color dye = first.GetColor("_DyeColor");
                Color rootColor = first.GetColor("_RootColor");
                Color tip = first.GetColor("_TipColor");

                string dyeRaw = key + " Dye";
                string rootRaw = key + " Root";
                string tipRaw = key + " Tip";
                // Hair entries fall back to short labels rather than raw names when no override is
                // given. The raw name is the group key plus a suffix, so overrides are keyed like
                // "<material name> Dye".
                descriptors[index] = new ColorableDescriptor(index, dyeRaw, ResolveNameOrDefault(dyeRaw, colorOverrides, "Dye"), ColorableKind.HairMaterial, new Rgba(dye.r, dye.g, dye.b, 1f));
                targets[index] = new ColorTarget(ColorableKind.HairMaterial, key);
                index++;
                descriptors[index] = new ColorableDescriptor(index, rootRaw, ResolveNameOrDefault(rootRaw, colorOverrides, "Root"), ColorableKind.HairRootColor, new Rgba(rootColor.r, rootColor.g, rootColor.b, 1f));
                targets[index] = new ColorTarget(ColorableKind.HairRootColor, key);
                index++;
                descriptors[index] = new ColorableDescriptor(index, tipRaw, ResolveNameOrDefault(tipRaw, colorOverrides, "Tips"), ColorableKind.HairTipColor, new Rgba(tip.r, tip.g, tip.b, 1f));
                targets[index] = new ColorTarget(ColorableKind.HairTipColor, key);
                index++;
            }

            return new ColorableSet { Descriptors = descriptors, Targets = targets, MatGroups = hairGroups };
        }

        /// <summary>
        /// Graphics are labelled by their GameObject's name, so two children with the same name get
        /// the same raw label and share an override.
        /// </summary>
        private static string NameOf(Component c) { return c != null && c.gameObject != null ? c.gameObject.name : "(unnamed)"; }

        /// <summary>
        /// An override applies only when its value is non-empty; otherwise the raw name is shown.
        /// </summary>
        private static string ResolveName(string rawName, IReadOnlyDictionary<string, string> colorOverrides)
        {
            if (colorOverrides != null && colorOverrides.TryGetValue(rawName, out string resolved) && !string.IsNullOrEmpty(resolved))
                return resolved;
            return rawName;
        }

        private static string ResolveNameOrDefault(string rawName, IReadOnlyDictionary<string, string> colorOverrides, string defaultLabel)
        {
            if (colorOverrides != null && colorOverrides.TryGetValue(rawName, out string resolved) && !string.IsNullOrEmpty(resolved))
                return resolved;
            return defaultLabel;
        }

        // Values >= 1 scale up by that factor, values <= -1 scale down by the inverse factor,
        // and anything in between leaves the scale unchanged.
        private static float SignMagnitudeFactor(float v)
        {
            if (v >= 1f) return v;
            if (v <= -1f) return 1f / -v;
            return 1f;
        }

        /// <summary>
        /// A non-default layer on the parent anchor is left as it is. Otherwise the slot's base
        /// aspect chooses a capture layer, and a negative result, or an unknown slot, leaves the
        /// hierarchy untouched.
        /// </summary>
        private static void ApplyCaptureLayer(string slotKey, GameObject instance)
        {
            Transform parent = instance.transform.parent;
            if (parent != null && parent.gameObject.layer != 0) return;

            SlotAspect? aspect;
            Slot? slot = SlotRegistry.FromKebab(slotKey);
            aspect = slot.HasValue ? SlotRegistry.BaseAspectOf(slot.Value) : (SlotAspect?)null;
            int captureLayer = aspect.HasValue ? ZenneLor.Runtime.Capture.CaptureLayers.ForFamily(aspect.Value) : -1;
            if (captureLayer < 0) return;

            // A UI root with graphics but no Canvas of its own gets one before the layer change.
            if (instance.transform is RectTransform && instance.GetComponent<Canvas>() == null && instance.GetComponentInChildren<Graphic>(true) != null)
                instance.AddComponent<Canvas>();

            // The layer is set on every transform, inactive ones included, because layers are
            // per-object and not inherited.
            Transform[] transforms = instance.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++) transforms[i].gameObject.layer = captureLayer;
        }

        /// <summary>
        /// glTF hosts are torn down without touching shared assets and their import is disposed;
        /// the import, not the hierarchy, is what gets released. For other mounts, a bundle id
        /// means the assets belong to the bundle, so only the tree goes and the bundle reference is
        /// released. No id means an image host, whose meshes, textures and sprites are destroyed as
        /// well.
        /// </summary>
        private void DestroyMount(GameObject instance, string bundleId)
        {
            if (_gltfImports.TryGetValue(instance, out GLTFast.GltfImport import))
            {
                _gltfImports.Remove(instance);
                DestroyMountTree(instance, destroySharedAssets: false);
                import.Dispose();
                return;
            }
            bool ref_counted = !string.IsNullOrEmpty(bundleId);
            DestroyMountTree(instance, destroySharedAssets: !ref_counted);
            if (ref_counted) ReleaseBundle(bundleId);
        }

        private static void DestroyMountTree(GameObject go, bool destroySharedAssets)
        {
            if (go == null) return;

            // A set, so an asset used by several renderers is destroyed only once.
            HashSet<Object> assets = new HashSet<Object>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // Materials are always collected; for bundle mounts these are the per-renderer
                    // instances made by colour discovery.
                    Collect(m, assets);
                    if (destroySharedAssets) CollectTextures(m, assets);
                }
            }
            if (destroySharedAssets)
            {
                foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true)) Collect(mf.sharedMesh, assets);
                foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Collect(smr.sharedMesh, assets);
                foreach (RawImage ri in go.GetComponentsInChildren<RawImage>(true)) Collect(ri.texture, assets);
                foreach (Image img in go.GetComponentsInChildren<Image>(true))
                {
                    if (img.sprite == null) continue;
                    Collect(img.sprite.texture, assets);
                    Collect(img.sprite, assets);
                }
            }

            // Destroy is deferred to the end of the frame, so the object and its collected assets
            // go together.
            Object.Destroy(go);
            foreach (Object asset in assets) Object.Destroy(asset);
        }

        /// <summary>
        /// Collects every texture the material's shader declares, skipping properties the material
        /// doesn't have.
        /// </summary>
        private static void CollectTextures(Material mat, HashSet<Object> assets)
        {
            foreach (string prop in mat.GetTexturePropertyNames())
            {
                if (mat.HasProperty(prop)) Collect(mat.GetTexture(prop), assets);
            }
        }

        private static void Collect(Object asset, HashSet<Object> assets)
        {
            if (asset == null) return;
            // Assets carrying DontSaveInBuild are never collected for destruction.
            if ((asset.hideFlags & HideFlags.DontSaveInBuild) != 0) return;
            assets.Add(asset);
        }

        /// <summary>
        /// An invalid reference fails at once without touching the table. Otherwise the table is
        /// asked for the bundle by id, with LoadBundleAsync as the loader.
        /// </summary>
        private Task<Result<AssetBundle>> AcquireBundleAsync(BundleRef bundleRef)
        {
            if (!bundleRef.IsValid)
                return Task.FromResult(Result<AssetBundle>.Fail("Bundle reference needs both an id and a url."));
            return _loadedBundles.AcquireAsync(bundleRef.Id, () => LoadBundleAsync(bundleRef));
        }

        /// <summary>
        /// Every successful AcquireBundleAsync must be matched by exactly one call here, either
        /// from a failed mount's finally block or from DestroyMount.
        /// </summary>
        private void ReleaseBundle(string bundleId) => _loadedBundles.Release(bundleId);

        /// <summary>
        /// Bundles that need a grant go through the encrypted container path; all others through
        /// the plaintext disk cache.
        /// </summary>
        private async Task<Result<AssetBundle>> LoadBundleAsync(BundleRef bundleRef)
        {
            if (bundleRef.RequiresGrant)
                return await LoadEncryptedBundleAsync(bundleRef);

            return await LoadPlaintextBundleAsync(bundleRef);
        }

        /// <summary>
        /// Tries the disk cache first. An unreadable cached file is logged and replaced by a fresh
        /// download, which is written to the cache before being loaded from memory.
        /// </summary>
        private async Task<Result<AssetBundle>> LoadPlaintextBundleAsync(BundleRef bundleRef)
        {
            string cachePath = TryGetCachePath(bundleRef);
            if (cachePath != null && File.Exists(cachePath))
            {
                AssetBundle cachedBundle = await LoadFromFileAsync(cachePath);
                if (cachedBundle != null) return Result<AssetBundle>.Ok(cachedBundle);

                _logger.LogWarning("[UnityGearMounter] Cached bundle at '" + cachePath + "' failed to load; refetching.");
            }

            Result<byte[]> fetchResult = await _bundleFetcher.FetchAsync(bundleRef.Id);
            if (!fetchResult.IsSuccess) return Result<AssetBundle>.Fail(fetchResult.Error);

            // Writing happens before the in-memory load, so the download is cached even though
            // loading comes second.
            if (cachePath != null) TryWriteCache(cachePath, fetchResult.Value);

            AssetBundle bundle = await LoadFromMemoryAsync(fetchResult.Value);
            if (bundle == null) return Result<AssetBundle>.Fail("AssetBundle.LoadFromMemory returned null.");
            return Result<AssetBundle>.Ok(bundle);
        }

        // Returns null when there's no local container to rebind, so the caller downloads as usual.
        private async Task<AssetBundle> TryRebindForeignContainerAsync(BundleRef bundleRef, string targetPath)
        {
            if (targetPath == null) return null;

            string safeId = Sanitise(bundleRef.Id);
            if (string.IsNullOrEmpty(safeId)) return null;
            string safeHash = Sanitise(bundleRef.ContentHash);
            // The wildcard stands for the scope segment. Without a hash, the pattern "id.*.faesab"
            // also matches containers whose names include a hash.
            string searchPattern = string.IsNullOrEmpty(safeHash) ? safeId + ".*.faesab" : safeId + "." + safeHash + ".*.faesab";

            string[] candidates;
            try { candidates = Directory.GetFiles(_cacheDir, searchPattern); }
            catch (Exception ex)
            {
                _logger.LogWarning("[UnityGearMounter] Could not scan the cache for rebindable containers: " + ex.Message);
                return null;
            }

            foreach (string candidate in candidates)
            {
                // Skips this scope's own container, which OpenCachedContainerAsync has already
                // tried.
                if (string.Equals(candidate, targetPath, StringComparison.Ordinal)) continue;

                byte[] container;
                try { container = File.ReadAllBytes(candidate); }
                catch (Exception ex)
                {
                    _logger.LogWarning("[UnityGearMounter] Could not read '" + candidate + "' while rebinding: " + ex.Message);
                    continue;
                }

                Result<byte[]> rebound = await _encryptedBundles.RebindContainerAsync(container);
                if (!rebound.IsSuccess)
                {
                    _logger.LogWarning("[UnityGearMounter] Could not rebind '" + candidate + "': " + rebound.Error);
                    continue;
                }

                Result<byte[]> opened = await _encryptedBundles.OpenContainerAsync(rebound.Value);
                if (!opened.IsSuccess)
                {
                    _logger.LogWarning("[UnityGearMounter] Rebound '" + candidate + "' but it did not reopen: " + opened.Error);
                    continue;
                }

                // The rebound container is stored, not the decrypted bytes, so the next load takes
                // the cheap cached-container path.
                TryWriteCache(targetPath, rebound.Value);
                AssetBundle bundle = await LoadFromMemoryAsync(opened.Value);
                if (bundle != null)
                {
                    _logger.Log("[UnityGearMounter] Rebound cached bundle '" + bundleRef.Id + "' to this device without downloading it.");
                    return bundle;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads and decrypts this scope's cached container. Any failure is logged and gives null,
        /// so the caller moves on to rebinding or downloading.
        /// </summary>
        private async Task<AssetBundle> OpenCachedContainerAsync(string containerPath)
        {
            byte[] container;
            try { container = File.ReadAllBytes(containerPath); }
            catch (Exception ex)
            {
                _logger.LogWarning("[UnityGearMounter] Could not read cached container '" + containerPath + "': " + ex.Message);
                return null;
            }

            Result<byte[]> opened = await _encryptedBundles.OpenContainerAsync(container);
            if (!opened.IsSuccess)
            {
                _logger.LogWarning("[UnityGearMounter] Cached container '" + containerPath + "' did not open; refetching. " + opened.Error);
                return null;
            }

            AssetBundle bundle = await LoadFromMemoryAsync(opened.Value);
            if (bundle == null)
                _logger.LogWarning("[UnityGearMounter] Cached container '" + containerPath + "' decrypted but did not load; refetching.");
            return bundle;
        }

        /// <summary>
        /// Tries three sources in order: this scope's cached container, a container rebound from
        /// another scope, then a download. A download the server reports as unencrypted is handed
        /// to the plaintext path, which checks its own cache first.
        /// </summary>
        private async Task<Result<AssetBundle>> LoadEncryptedBundleAsync(BundleRef bundleRef)
        {
            if (_encryptedBundles == null)
            {
                return Result<AssetBundle>.Fail("Bundle '" + bundleRef.Id + "' is encrypted but no encrypted-bundle loader is composed.");
            }

            string containerPath = TryGetContainerPath(bundleRef);
            if (containerPath != null && File.Exists(containerPath))
            {
                AssetBundle cachedBundle = await OpenCachedContainerAsync(containerPath);
                if (cachedBundle != null) return Result<AssetBundle>.Ok(cachedBundle);   // offline / cheap path
            }

            AssetBundle reboundBundle = await TryRebindForeignContainerAsync(bundleRef, containerPath);
            if (reboundBundle != null) return Result<AssetBundle>.Ok(reboundBundle);  // cross-device path

            Result<EncryptedBundleLoader.EncryptedBundleDownload> downloadResult = await _encryptedBundles.DownloadAsync(bundleRef.Id);
            if (!downloadResult.IsSuccess) return Result<AssetBundle>.Fail(downloadResult.Error);

            if (downloadResult.Value.ServerSaysNotEncrypted)
                return await LoadPlaintextBundleAsync(bundleRef);

            // Only the encrypted container is written to disk; the decrypted plaintext is kept in
            // memory only.
            if (downloadResult.Value.Container != null && containerPath != null)
                TryWriteCache(containerPath, downloadResult.Value.Container);

            AssetBundle bundle = await LoadFromMemoryAsync(downloadResult.Value.Plaintext);
            if (bundle == null) return Result<AssetBundle>.Fail("AssetBundle.LoadFromMemory returned null after decryption.");
            return Result<AssetBundle>.Ok(bundle);
        }

        /// <summary>
        /// Wraps Unity's async request in a Task that completes from the request's completed
        /// callback. A failed load completes with null rather than throwing.
        /// </summary>
        private static Task<AssetBundle> LoadFromFileAsync(string path)
        {
            TaskCompletionSource<AssetBundle> tcs = new TaskCompletionSource<AssetBundle>();
            AssetBundleCreateRequest op = AssetBundle.LoadFromFileAsync(path);
            op.completed += _ => tcs.SetResult(op.assetBundle);
            return tcs.Task;
        }

        /// <summary>
        /// Same wrapping as LoadFromFileAsync, for an in-memory byte array; callers treat a null
        /// bundle as failure.
        /// </summary>
        private static Task<AssetBundle> LoadFromMemoryAsync(byte[] bytes)
        {
            TaskCompletionSource<AssetBundle> tcs = new TaskCompletionSource<AssetBundle>();
            AssetBundleCreateRequest op = AssetBundle.LoadFromMemoryAsync(bytes);
            op.completed += _ => tcs.SetResult(op.assetBundle);
            return tcs.Task;
        }

        /// <summary>
        /// The file name is the sanitised id plus the sanitised hash when present. For example, id
        /// "hat/01" and hash "ab:cd" give "hat01.abcd.bundle". A null path disables caching for
        /// that bundle.
        /// </summary>
        private string TryGetCachePath(BundleRef bundleRef)
        {
            string safeId = Sanitise(bundleRef.Id);
            if (string.IsNullOrEmpty(safeId)) return null;
            string safeHash = Sanitise(bundleRef.ContentHash);
            string fileName = string.IsNullOrEmpty(safeHash) ? safeId + ".bundle" : safeId + "." + safeHash + ".bundle";
            return Path.Combine(_cacheDir, fileName);
        }

        /// <summary>
        /// Like TryGetCachePath, but adds the sanitised scope and uses the container extension. Id
        /// "hat01", no hash and scope "dev-7" give "hat01.dev-7.faesab". A scope made only of
        /// dropped characters falls back to the fixed label.
        /// </summary>
        private string TryGetContainerPath(BundleRef bundleRef)
        {
            string safeId = Sanitise(bundleRef.Id);
            if (string.IsNullOrEmpty(safeId)) return null;
            string safeHash = Sanitise(bundleRef.ContentHash);
            string safeScope = Sanitise(_cacheScope) ?? "nobind";
            string fileName = string.IsNullOrEmpty(safeHash)
                ? safeId + "." + safeScope + ".faesab"
                : safeId + "." + safeHash + "." + safeScope + ".faesab";
            return Path.Combine(_cacheDir, fileName);
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' and drops everything else. Null, whitespace-only or
        /// fully stripped input gives null, which callers take as "no usable name".
        /// </summary>
        private static string Sanitise(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            }
            return sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Writes to a .tmp sibling first and moves it into place only when complete, so a failed
        /// write never leaves a partial file at the final path. The old file is deleted first
        /// because File.Move does not overwrite.
        /// </summary>
        private void TryWriteCache(string path, byte[] bytes)
        {
            string tempPath = path + ".tmp";
            try
            {
                File.WriteAllBytes(tempPath, bytes);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tempPath, path);
            }
            catch (Exception ex)
            {
                // Cache failures are logged and the leftover temp file is removed where possible;
                // they never fail the load that triggered the write.
                _logger.LogWarning("[UnityGearMounter] Cache write failed for '" + path + "': " + ex.Message);
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (Exception cleanupEx) { _logger.LogWarning("[UnityGearMounter] Could not remove temp cache file '" + tempPath + "': " + cleanupEx.Message); }
            }
        }
    }
}
