using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Runtime.Adapters.AR;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Runtime.Adapters.Media;
using VelvoVo.ZenneLor.Runtime.Adapters.Models;
using VelvoVo.ZenneLor.Runtime.Capture;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    public sealed class UnityGearMounter : IGearMounter
    {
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

        private sealed class ColorableSet
        {
            public ColorableDescriptor[] Descriptors;
            public ColorTarget[] Targets;

            // Hair materials grouped by name; each group is tinted as one through its dye/root/tip colours.
            public Dictionary<string, List<Material>> MatGroups;
        }

        private sealed class StagedEntry
        {
            public string SlotKey;
            public GameObject Instance;
            public string BundleId;
            public InitialTransform Initial;
            public ColorableSet Colorables;
        }

        private readonly struct MountPrep
        {
            public readonly Transform Anchor;

            public MountPrep(Transform anchor)
            {
                Anchor = anchor;
            }
        }

        // --- Live-mode image gear ---------------------------------------------
        private const string ImageShaderPath = "Shaders/ImageGear";

        private readonly struct ColorTarget
        {
            public readonly ColorableKind Kind;
            public readonly Image Image;
            public readonly RawImage RawImage;
            public readonly Material Material;
            public readonly string MatGroupKey;

            public ColorTarget(Image image)
            {
                Kind = ColorableKind.Image;
                Image = image;
                RawImage = null;
                Material = null;
                MatGroupKey = null;
            }

            public ColorTarget(RawImage rawImage)
            {
                Kind = ColorableKind.RawImage;
                Image = null;
                RawImage = rawImage;
                Material = null;
                MatGroupKey = null;
            }

            public ColorTarget(Material material)
            {
                Kind = ColorableKind.Material;
                Image = null;
                RawImage = null;
                Material = material;
                MatGroupKey = null;
            }

            public ColorTarget(ColorableKind kind, string matGroupKey)
            {
                Kind = kind;
                Image = null;
                RawImage = null;
                Material = null;
                MatGroupKey = matGroupKey;
            }
        }

        private readonly SlotAnchors _anchors;
        private readonly ILogger _logger;
        private readonly string _cacheDir;
        private readonly PresignedBundleFetcher _bundleFetcher;
        private readonly EncryptedBundleLoader _encryptedBundles;
        private readonly string _cacheScope;
        /// <summary>
        /// Handed to the body occluders and hair occluders of every mount.
        /// </summary>
        private readonly IHairSegmentation _hairSegmentation;
        private readonly UnityModelBuilder _modelBuilder;
        private Material _imageMaterial;

        /// <summary>
        /// Per-instance hair-occluder handles, created on demand and released when the mount is
        /// destroyed.
        /// </summary>
        private readonly Dictionary<GameObject, MountedHairOccluder> _hairOccluders =
            new Dictionary<GameObject, MountedHairOccluder>();

        /// <summary>
        /// The one place loaded bundles are kept. Each bundle loads once and every mount of it
        /// reuses that one asset; the bundle is freed only when nothing uses it any more.
        /// </summary>
        private readonly BundleReferenceTable _loadedBundles = new BundleReferenceTable();

        // Per-slot, per-subslot mutable state. Keyed by the slot; each inner list is indexed by the
        // subslot position (a single-subslot slot is just item 0).
        private readonly Dictionary<string, List<GameObject>> _mountedInstances =
            new Dictionary<string, List<GameObject>>();
        private readonly Dictionary<string, List<InitialTransform>> _initialTransforms =
            new Dictionary<string, List<InitialTransform>>();
        private readonly Dictionary<string, List<ColorableSet>> _colorables =
            new Dictionary<string, List<ColorableSet>>();
        // The bundle id each subslot's instance was mounted from, so destroying it releases that bundle.
        private readonly Dictionary<string, List<string>> _bundleIds =
            new Dictionary<string, List<string>>();

        // Per-instance model state for model files. Their materials, textures and meshes are built
        // just for that model, so they're tracked by the instance's root GameObject and destroyed
        // alongside it.
        private readonly Dictionary<GameObject, BuiltModel> _models =
            new Dictionary<GameObject, BuiltModel>();
        private readonly Dictionary<int, StagedEntry> _staged =
            new Dictionary<int, StagedEntry>();
        private int _nextStagedId;

        public UnityGearMounter(
            SlotAnchors anchors,
            PresignedBundleFetcher bundleFetcher,
            EncryptedBundleLoader encryptedBundles,
            string cacheScope,
            IHairSegmentation hairSegmentation,
            UnityModelBuilder modelBuilder,
            ILogger logger)
        {
            _anchors = anchors;
            _logger = logger;
            _bundleFetcher = bundleFetcher;
            _encryptedBundles = encryptedBundles;
            _cacheScope = string.IsNullOrEmpty(cacheScope) ? "nobind" : cacheScope;
            _hairSegmentation = hairSegmentation;
            _modelBuilder = modelBuilder;
            _cacheDir = Path.Combine(Application.persistentDataPath, "AssetBundleCache");

            try
            {
                Directory.CreateDirectory(_cacheDir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[UnityGearMounter] Failed to create cache dir '{_cacheDir}': {ex.Message}");
                // Cache writes will individually fail with a clearer error per attempt.
            }
        }

        /// <summary>
        /// Mount the bundle's first GameObject under the named slot's anchor at the given subslot,
        /// replacing and destroying whatever was previously mounted there.
        /// </summary>
        public async Task<Result<bool>> MountAsync(
            string slotKey,
            int subslotIndex,
            BundleRef bundleRef,
            // Optional display names for the discovered colorables, keyed by their raw names.
            IReadOnlyDictionary<string, string> colorOverrides = null,
            // Item-local attach correction: applied before the item goes active.
            TransformOverride? initialOverride = null)
        {
            var prep = PrepareMount(slotKey, subslotIndex);
            if (!prep.IsSuccess)
            {
                return Result<bool>.Fail(prep.Error);
            }

            var bundleAcquisition = await AcquireBundleAsync(bundleRef);
            if (!bundleAcquisition.IsSuccess)
            {
                return Result<bool>.Fail(bundleAcquisition.Error);
            }

            AssetBundle bundle = bundleAcquisition.Value;

            // The bundle is committed from here; any early exit must hand it back.
            GameObject template = null;
            bool committed = false;
            try
            {
                foreach (var assetName in bundle.GetAllAssetNames())
                {
                    var go = bundle.LoadAsset<GameObject>(assetName);
                    if (go != null)
                    {
                        template = go;
                        break;
                    }
                }

                if (template == null)
                {
                    return Result<bool>.Fail("AssetBundle contains no GameObject.");
                }

                // The slot may have changed while the bundle was awaited; check the subslot again.
                var placed = PrepareMount(slotKey, subslotIndex);
                if (!placed.IsSuccess)
                {
                    return Result<bool>.Fail(placed.Error);
                }

                var instance = UnityEngine.Object.Instantiate(template, placed.Value.Anchor);

                ApplyInitialOverride(instance.transform, initialOverride);

                instance.SetActive(true);
                RegisterMount(slotKey, subslotIndex, instance, bundleRef.Id, colorOverrides);
                committed = true;
            }
            finally
            {
                // Once linked the bundle belongs to the instance's lifetime; before that a failed or
                // empty load must not leave it resident for good.
                if (!committed)
                {
                    ReleaseBundle(bundleRef.Id);
                }
            }

            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Instantiate the bundle under its slot anchor as an inactive staged mount. It stays
        /// inactive until <see cref="PlaceStaged"/> places it in a subslot.
        /// </summary>
        public async Task<Result<StagedMount>> StageAsync(
            string slotKey,
            BundleRef bundleRef,
            IReadOnlyDictionary<string, string> colorOverrides = null,
            // Item-local attach correction: applied before the item is staged.
            TransformOverride? initialOverride = null)
        {
            var anchorResult = ResolveAnchor(slotKey);
            if (!anchorResult.IsSuccess)
            {
                return Result<StagedMount>.Fail(anchorResult.Error);
            }

            var bundleAcquisition = await AcquireBundleAsync(bundleRef);
            if (!bundleAcquisition.IsSuccess)
            {
                return Result<StagedMount>.Fail(bundleAcquisition.Error);
            }

            AssetBundle bundle = bundleAcquisition.Value;

            // The bundle is committed from here; any early exit must hand it back.
            GameObject template = null;
            StagedMount staged = default;
            bool committed = false;
            try
            {
                foreach (var assetName in bundle.GetAllAssetNames())
                {
                    var go = bundle.LoadAsset<GameObject>(assetName);
                    if (go != null)
                    {
                        template = go;
                        break;
                    }
                }

                if (template == null)
                {
                    return Result<StagedMount>.Fail("AssetBundle contains no GameObject.");
                }

                var instance = UnityEngine.Object.Instantiate(template, anchorResult.Value);

                ApplyInitialOverride(instance.transform, initialOverride);

                instance.SetActive(false);
                staged = Stage(slotKey, instance, bundleRef.Id, colorOverrides);
                committed = true;
            }
            finally
            {
                if (!committed)
                {
                    ReleaseBundle(bundleRef.Id);
                }
            }

            return Result<StagedMount>.Ok(staged);
        }

        /// <summary>
        /// Set the given local pose on a freshly created instance, if one is given.
        /// </summary>
        private static void ApplyInitialOverride(Transform t, TransformOverride? initialOverride)
        {
            if (!initialOverride.HasValue)
            {
                return;
            }

            var pose = initialOverride.Value;
            t.localPosition = new Vector3(pose.Position.X, pose.Position.Y, pose.Position.Z);
            t.localEulerAngles = new Vector3(pose.Rotation.X, pose.Rotation.Y, pose.Rotation.Z);
            t.localScale = new Vector3(pose.Scale.X, pose.Scale.Y, pose.Scale.Z);
        }

        // --- Live-mode image gear ---------------------------------
        // An image or video gear is shown as a Picture: a quad whose texture is the image or the
        // video's render target. There is no bundle, so these paths build the Picture directly
        // instead of going through AcquireBundleAsync. The Picture still lands under the slot anchor
        // and rides the same mount / stage machinery.

        /// <summary>
        /// Live mode: show the image at <paramref name="filePath"/> as a Picture under the slot.
        /// </summary>
        public Task<Result<bool>> MountImageFileAsync(string slotKey, int subslotIndex, string filePath)
        {
            var prep = PrepareMount(slotKey, subslotIndex);
            if (!prep.IsSuccess)
            {
                return Task.FromResult(Result<bool>.Fail(prep.Error));
            }

            var host = BuildImageHost(prep.Value.Anchor, filePath);
            if (!host.IsSuccess)
            {
                return Task.FromResult(Result<bool>.Fail(host.Error));
            }

            RegisterMount(slotKey, subslotIndex, host.Value, null, null);
            return Task.FromResult(Result<bool>.Ok(true));
        }

        /// <summary>
        /// Live mode: build the Picture inactive, ready to be placed later.
        /// </summary>
        public Task<Result<StagedMount>> StageImageFileAsync(string slotKey, string filePath)
        {
            var anchor = ResolveAnchor(slotKey);
            if (!anchor.IsSuccess)
            {
                return Task.FromResult(Result<StagedMount>.Fail(anchor.Error));
            }

            var host = BuildImageHost(anchor.Value, filePath);
            if (!host.IsSuccess)
            {
                return Task.FromResult(Result<StagedMount>.Fail(host.Error));
            }

            host.Value.SetActive(false);
            return Task.FromResult(Result<StagedMount>.Ok(Stage(slotKey, host.Value, null, null)));
        }

        /// <summary>
        /// Load the image file into a Picture under <paramref name="anchor"/>: a quad sized to the
        /// image, its material the <c>ImageGear</c> shader with the image as its texture.
        /// </summary>
        private Result<GameObject> BuildImageHost(Transform anchor, string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return Result<GameObject>.Fail("filePath is required.");
            }

            // A deleted file gets its own message rather than a later, less useful failure.
            if (!File.Exists(filePath))
            {
                return Result<GameObject>.Fail("Image file not found: " + filePath);
            }

            if (!EnsureImageMaterial())
            {
                return Result<GameObject>.Fail("Image shader not found: Resources/" + ImageShaderPath);
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(filePath);
            }
            catch (Exception ex)
            {
                return Result<GameObject>.Fail("Failed to read image: " + ex.Message);
            }

            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes))
            {
                UnityEngine.Object.Destroy(texture);
                return Result<GameObject>.Fail("Texture2D.LoadImage failed.");
            }

            // Clamp so the edges don't wrap around to the opposite side.
            texture.wrapMode = TextureWrapMode.Clamp;

            var host = new GameObject(Path.GetFileNameWithoutExtension(filePath));
            ShowPicture(host, anchor, "Image", texture);
            return Result<GameObject>.Ok(host);
        }

        /// <summary>
        /// Live mode: play the video file at <paramref name="filePath"/> on a Picture under the slot.
        /// </summary>
        public async Task<Result<bool>> MountVideoFileAsync(string slotKey, int subslotIndex, string filePath)
        {
            var anchor = ResolveAnchor(slotKey);
            if (!anchor.IsSuccess)
            {
                return Result<bool>.Fail(anchor.Error);
            }
            var host = await LoadVideoHostAsync(anchor.Value, filePath);
            if (!host.IsSuccess)
            {
                return Result<bool>.Fail(host.Error);
            }
            // `PrepareMount` is the subslot gate; nothing is awaited between it and `RegisterMount`,
            // so the slot's state cannot have changed in between and an out-of-range subslot is
            // rejected before anything is replaced.
            var prep = PrepareMount(slotKey, subslotIndex);
            if (!prep.IsSuccess)
            {
                DestroyMount(host.Value, null);
                return Result<bool>.Fail(prep.Error);
            }
            RegisterMount(slotKey, subslotIndex, host.Value, null, null);
            return Result<bool>.Ok(true);
        }

        public async Task<Result<StagedMount>> StageVideoFileAsync(string slotKey, string filePath)
        {
            var anchor = ResolveAnchor(slotKey);
            if (!anchor.IsSuccess)
            {
                return Result<StagedMount>.Fail(anchor.Error);
            }
            var host = await LoadVideoHostAsync(anchor.Value, filePath);
            if (!host.IsSuccess)
            {
                return Result<StagedMount>.Fail(host.Error);
            }
            host.Value.SetActive(false);
            return Result<StagedMount>.Ok(Stage(slotKey, host.Value, null, null));
        }

        // Live mode: open the file, then show it as a Picture under `anchor`.
        // The VideoPlayer rides the host. On failure only the host is destroyed here; once mounted,
        // DestroyMount frees the render texture along with the host.
        private async Task<Result<GameObject>> LoadVideoHostAsync(Transform anchor, string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return Result<GameObject>.Fail("filePath is required.");
            }

            // A deleted file gets its own message rather than a later, less useful failure.
            if (!File.Exists(filePath))
            {
                return Result<GameObject>.Fail("Video file not found: " + filePath);
            }

            // Fail before paying for a decode — a missing shader would only be discovered after.
            if (!EnsureImageMaterial())
            {
                return Result<GameObject>.Fail("Image shader not found: Resources/" + ImageShaderPath);
            }

            var host = new GameObject(Path.GetFileNameWithoutExtension(filePath));
            var player = host.AddComponent<VideoPlayer>();

            var decoded = await VideoFile.OpenAsync(player, filePath);
            if (!decoded.IsSuccess)
            {
                UnityEngine.Object.Destroy(host);
                return Result<GameObject>.Fail("Video load failed: " + decoded.Error);
            }

            ShowPicture(host, anchor, "Video", decoded.Value);
            return Result<GameObject>.Ok(host);
        }

        private bool EnsureImageMaterial()
        {
            if (_imageMaterial != null)
            {
                return true;
            }

            var shader = Resources.Load<Shader>(ImageShaderPath);
            if (shader == null)
            {
                return false;
            }

            _imageMaterial = new Material(shader) { name = "ImageGear" };
            return true;
        }

        /// <summary>
        /// Parent <paramref name="host"/> under the anchor and give it a child quad, sized to the
        /// texture, that shows the texture through its own copy of the image material.
        /// </summary>
        private void ShowPicture(GameObject host, Transform anchor, string pictureName, Texture texture)
        {
            int layer = anchor.gameObject.layer;
            host.layer = layer;
            host.transform.SetParent(anchor, false);

            var picture = new GameObject(pictureName) { layer = layer };
            picture.transform.SetParent(host.transform, false);
            picture.AddComponent<MeshFilter>().sharedMesh = BuildQuad(texture.width, texture.height);

            var meshRenderer = picture.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = _imageMaterial;
            var material = meshRenderer.material;
            material.name = pictureName;
            material.mainTexture = texture;

            host.transform.localScale = Vector3.one;
        }

        private static Mesh BuildQuad(float width, float height)
        {
            float halfWidth = width / 2f;
            float halfHeight = height / 2f;

            var mesh = new Mesh { name = "Image" };
            mesh.vertices = new[]
            {
                new Vector3(-halfWidth, -halfHeight),
                new Vector3(halfWidth, -halfHeight),
                new Vector3(-halfWidth, halfHeight),
                new Vector3(halfWidth, halfHeight),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
            };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            return mesh;
        }

        /// <summary>
        /// Live mode: build the model file under the slot and mount it at the subslot.
        /// </summary>
        public async Task<Result<bool>> MountModelFileAsync(string slotKey, int subslotIndex, string filePath)
        {
            var anchor = ResolveAnchor(slotKey);
            if (!anchor.IsSuccess)
            {
                return Result<bool>.Fail(anchor.Error);
            }
            var built = await _modelBuilder.BuildFileAsync(filePath, anchor.Value);
            if (!built.IsSuccess)
            {
                return Result<bool>.Fail(built.Error);
            }
            // Checked after the await, right before registering, for the same reason as the video path.
            var prep = PrepareMount(slotKey, subslotIndex);
            if (!prep.IsSuccess)
            {
                built.Value.Destroy();
                return Result<bool>.Fail(prep.Error);
            }
            var host = built.Value.Host;
            _models[host] = built.Value;
            host.SetActive(true);
            RegisterMount(slotKey, subslotIndex, host, null, null);
            return Result<bool>.Ok(true);
        }

        public async Task<Result<StagedMount>> StageModelFileAsync(string slotKey, string filePath)
        {
            var anchor = ResolveAnchor(slotKey);
            if (!anchor.IsSuccess)
            {
                return Result<StagedMount>.Fail(anchor.Error);
            }
            var built = await _modelBuilder.BuildFileAsync(filePath, anchor.Value);
            if (!built.IsSuccess)
            {
                return Result<StagedMount>.Fail(built.Error);
            }
            var host = built.Value.Host;
            _models[host] = built.Value;
            return Result<StagedMount>.Ok(Stage(slotKey, host, null, null));
        }

        private Result<Transform> ResolveAnchor(string slotKey)
        {
            Transform anchor = _anchors != null ? _anchors.GetAnchor(slotKey) : null;
            if (anchor == null)
            {
                return Result<Transform>.Fail("No scene anchor configured for slot '" + slotKey + "'.");
            }

            return Result<Transform>.Ok(anchor);
        }

        /// <summary>
        /// Resolve the slot's anchor, make sure the slot's per-subslot lists exist, and check the
        /// subslot index: an existing subslot or the next free one.
        /// </summary>
        private Result<MountPrep> PrepareMount(string slotKey, int subslotIndex)
        {
            var anchor = ResolveAnchor(slotKey);
            if (!anchor.IsSuccess)
            {
                return Result<MountPrep>.Fail(anchor.Error);
            }

            if (!_mountedInstances.TryGetValue(slotKey, out var instances))
            {
                instances = new List<GameObject>();
                _mountedInstances[slotKey] = instances;
            }
            if (!_initialTransforms.ContainsKey(slotKey))
            {
                _initialTransforms[slotKey] = new List<InitialTransform>();
            }
            if (!_colorables.ContainsKey(slotKey))
            {
                _colorables[slotKey] = new List<ColorableSet>();
            }
            if (!_bundleIds.ContainsKey(slotKey))
            {
                _bundleIds[slotKey] = new List<string>();
            }

            if (subslotIndex < 0 || subslotIndex > instances.Count)
            {
                return Result<MountPrep>.Fail(
                    $"Subslot index {subslotIndex} out of range for slot '{slotKey}' (count={instances.Count}).");
            }

            return Result<MountPrep>.Ok(new MountPrep(anchor.Value));
        }

        /// <summary>
        /// Place a staged mount at the subslot. A staged mount that can't be placed is destroyed.
        /// </summary>
        public Result<bool> PlaceStaged(StagedMount staged, int subslotIndex)
        {
            if (!_staged.TryGetValue(staged.Id, out var entry))
            {
                return Result<bool>.Fail($"Staged mount {staged.Id} is not waiting to be placed.");
            }

            _staged.Remove(staged.Id);

            var prep = PrepareMount(entry.SlotKey, subslotIndex);
            if (!prep.IsSuccess)
            {
                DestroyMount(entry.Instance, entry.BundleId);
                return Result<bool>.Fail(prep.Error);
            }

            InsertMount(entry.SlotKey, subslotIndex, entry.Instance, entry.BundleId, entry.Initial, entry.Colorables);
            return Result<bool>.Ok(true);
        }

        private StagedMount Stage(string slotKey, GameObject instance, string bundleId, IReadOnlyDictionary<string, string> colorOverrides)
        {
            ApplyCaptureLayer(slotKey, instance);
            HeadBodyBones.Attach(instance, _anchors);
            BodyOccluders.Attach(instance, _anchors, _hairSegmentation);

            int id = ++_nextStagedId;
            _staged[id] = new StagedEntry
            {
                SlotKey = slotKey,
                Instance = instance,
                BundleId = bundleId,
                Initial = new InitialTransform(instance.transform),
                Colorables = DiscoverColorables(instance, colorOverrides),
            };
            return new StagedMount(id, slotKey);
        }

        private void RegisterMount(string slotKey, int subslotIndex, GameObject instance, string bundleId, IReadOnlyDictionary<string, string> colorOverrides)
        {
            ApplyCaptureLayer(slotKey, instance);
            HeadBodyBones.Attach(instance, _anchors);
            BodyOccluders.Attach(instance, _anchors, _hairSegmentation);

            var initial = new InitialTransform(instance.transform);
            var colorSet = DiscoverColorables(instance, colorOverrides);
            InsertMount(slotKey, subslotIndex, instance, bundleId, initial, colorSet);
        }

        private void InsertMount(string slotKey, int subslotIndex, GameObject instance, string bundleId, InitialTransform initial, ColorableSet colorSet)
        {
            var instances = _mountedInstances[slotKey];
            var initials = _initialTransforms[slotKey];
            var colorSets = _colorables[slotKey];
            var bundleIds = _bundleIds[slotKey];

            if (subslotIndex < instances.Count)
            {
                var previous = instances[subslotIndex];
                if (previous != null)
                {
                    DestroyMount(previous, bundleIds[subslotIndex]);
                }
            }

            if (subslotIndex == instances.Count)
            {
                instances.Add(instance);
                initials.Add(initial);
                colorSets.Add(colorSet);
                bundleIds.Add(bundleId);
            }
            else
            {
                instances[subslotIndex] = instance;
                initials[subslotIndex] = initial;
                colorSets[subslotIndex] = colorSet;
                bundleIds[subslotIndex] = bundleId;
            }

            HairOccluderOf(instance).Align();
        }

        public void UnmountAt(string slotKey, int subslotIndex)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out var instances))
            {
                return;
            }
            if (subslotIndex < 0 || subslotIndex >= instances.Count)
            {
                return;
            }

            string bundleId = null;
            if (_bundleIds.TryGetValue(slotKey, out var bundleIds) && subslotIndex < bundleIds.Count)
            {
                bundleId = bundleIds[subslotIndex];
            }

            var instance = instances[subslotIndex];
            if (instance != null)
            {
                DestroyMount(instance, bundleId);
            }

            instances.RemoveAt(subslotIndex);

            if (_initialTransforms.TryGetValue(slotKey, out var initials) && subslotIndex < initials.Count)
            {
                initials.RemoveAt(subslotIndex);
            }
            if (_colorables.TryGetValue(slotKey, out var colorSets) && subslotIndex < colorSets.Count)
            {
                colorSets.RemoveAt(subslotIndex);
            }
            if (bundleIds != null && subslotIndex < bundleIds.Count)
            {
                bundleIds.RemoveAt(subslotIndex);
            }
        }

        public void SetMountActive(string slotKey, int subslotIndex, bool active)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out var instances))
            {
                return;
            }
            if (subslotIndex < 0 || subslotIndex >= instances.Count)
            {
                return;
            }

            var instance = instances[subslotIndex];
            if (instance != null)
            {
                instance.SetActive(active);
            }
        }

        /// <summary>
        /// Apply a user adjustment relative to the mount's initial transform.
        /// </summary>
        public void ApplyTransform(string slotKey, int subslotIndex, TransformDelta delta)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out var instances))
            {
                return;
            }
            if (subslotIndex < 0 || subslotIndex >= instances.Count)
            {
                return;
            }

            var instance = instances[subslotIndex];
            if (instance == null)
            {
                return;
            }

            if (!_initialTransforms.TryGetValue(slotKey, out var initials) || subslotIndex >= initials.Count)
            {
                return;
            }

            var initial = initials[subslotIndex];
            var t = instance.transform;
            t.localPosition = initial.LocalPosition + new Vector3(
                delta.PositionPercent.X / 100f * TransformDelta.MaxPositionOffsetMeters,
                delta.PositionPercent.Y / 100f * TransformDelta.MaxPositionOffsetMeters,
                delta.PositionPercent.Z / 100f * TransformDelta.MaxPositionOffsetMeters);
            t.localRotation = initial.LocalRotation
                * Quaternion.Euler(delta.RotationDegrees.X, delta.RotationDegrees.Y, delta.RotationDegrees.Z);
            t.localScale = new Vector3(
                initial.LocalScale.x * delta.ScaleFactor.X,
                initial.LocalScale.y * delta.ScaleFactor.Y,
                initial.LocalScale.z * delta.ScaleFactor.Z);

            HeadBodyBones.SetShoulders(instance, new Vector3(
                delta.ShoulderPercent.X / 100f * TransformDelta.MaxPositionOffsetMeters,
                delta.ShoulderPercent.Y / 100f * TransformDelta.MaxPositionOffsetMeters,
                delta.ShoulderPercent.Z / 100f * TransformDelta.MaxPositionOffsetMeters));
            HairOccluderOf(instance).Align();
        }

        public bool HasShoulders(string slotKey, int subslotIndex)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out var instances))
            {
                return false;
            }
            if (subslotIndex < 0 || subslotIndex >= instances.Count)
            {
                return false;
            }

            return HeadBodyBones.HasShoulders(instances[subslotIndex]);
        }

        public HairOccluderInfoDto GetHairOccluder(string slotKey, int subslotIndex)
        {
            return HairOccluderAt(slotKey, subslotIndex)?.Read();
        }

        public void ApplyHairOccluder(string slotKey, int subslotIndex, HairOccluderSettingsDto settings)
        {
            HairOccluderAt(slotKey, subslotIndex)?.Apply(settings);
        }

        /// <summary>
        /// Show the region of at most one hair occluder; every other one is hidden.
        /// </summary>
        public void ShowHairOccluderRegion(string slotKey, int subslotIndex, bool show)
        {
            var shown = show && slotKey != null ? HairOccluderAt(slotKey, subslotIndex) : null;
            foreach (var occluder in _hairOccluders.Values)
            {
                if (occluder != shown)
                {
                    occluder.ShowRegion(false);
                }
            }

            shown?.ShowRegion(true);
        }

        private MountedHairOccluder HairOccluderAt(string slotKey, int subslotIndex)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out var instances))
            {
                return null;
            }
            if (subslotIndex < 0 || subslotIndex >= instances.Count)
            {
                return null;
            }

            var instance = instances[subslotIndex];
            if (instance == null)
            {
                return null;
            }

            return HairOccluderOf(instance);
        }

        private MountedHairOccluder HairOccluderOf(GameObject instance)
        {
            if (!_hairOccluders.TryGetValue(instance, out var occluder))
            {
                occluder = new MountedHairOccluder(instance, _anchors, _hairSegmentation);
                _hairOccluders[instance] = occluder;
            }

            return occluder;
        }

        public TransformOverride? GetLiveTransform(string slotKey, int subslotIndex)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out var instances))
            {
                return null;
            }
            if (subslotIndex < 0 || subslotIndex >= instances.Count)
            {
                return null;
            }

            var instance = instances[subslotIndex];
            if (instance == null)
            {
                return null;
            }

            var t = instance.transform;
            return new TransformOverride(
                new AxisVec3(t.localPosition.x, t.localPosition.y, t.localPosition.z),
                new AxisVec3(t.localEulerAngles.x, t.localEulerAngles.y, t.localEulerAngles.z),
                new AxisVec3(t.localScale.x, t.localScale.y, t.localScale.z));
        }

        /// <summary>
        /// Set the mount's local transform and make it the new base for later adjustments.
        /// </summary>
        public void SetLiveTransform(string slotKey, int subslotIndex, TransformOverride transform)
        {
            if (!_mountedInstances.TryGetValue(slotKey, out var instances))
            {
                return;
            }
            if (subslotIndex < 0 || subslotIndex >= instances.Count)
            {
                return;
            }

            var instance = instances[subslotIndex];
            if (instance == null)
            {
                return;
            }

            var t = instance.transform;
            t.localPosition = new Vector3(transform.Position.X, transform.Position.Y, transform.Position.Z);
            t.localEulerAngles = new Vector3(transform.Rotation.X, transform.Rotation.Y, transform.Rotation.Z);
            t.localScale = new Vector3(transform.Scale.X, transform.Scale.Y, transform.Scale.Z);

            if (_initialTransforms.TryGetValue(slotKey, out var initials) && subslotIndex < initials.Count)
            {
                initials[subslotIndex] = new InitialTransform(t);
            }

            HairOccluderOf(instance).Align();
        }

        public IReadOnlyList<ColorableDescriptor> GetColorables(string slotKey, int subslotIndex)
        {
            if (!_colorables.TryGetValue(slotKey, out var colorSets))
            {
                return Array.Empty<ColorableDescriptor>();
            }
            if (subslotIndex < 0 || subslotIndex >= colorSets.Count)
            {
                return Array.Empty<ColorableDescriptor>();
            }

            return colorSets[subslotIndex].Descriptors;
        }

        public void ApplyColor(string slotKey, int subslotIndex, int colorIndex, Rgba color)
        {
            if (!_colorables.TryGetValue(slotKey, out var colorSets))
            {
                return;
            }
            if (subslotIndex < 0 || subslotIndex >= colorSets.Count)
            {
                return;
            }

            var colorSet = colorSets[subslotIndex];
            if (colorIndex < 0 || colorIndex >= colorSet.Targets.Length)
            {
                return;
            }

            var target = colorSet.Targets[colorIndex];
            var value = new Color(color.R, color.G, color.B, color.A);

            switch (target.Kind)
            {
                case ColorableKind.Image:
                    if (target.Image != null)
                    {
                        target.Image.color = value;
                    }
                    break;
                case ColorableKind.RawImage:
                    if (target.RawImage != null)
                    {
                        target.RawImage.color = value;
                    }
                    break;
                case ColorableKind.Material:
                    if (target.Material != null)
                    {
                        if (target.Material.HasProperty("_Color"))
                        {
                            target.Material.color = value;
                        }
                        else
                        {
                            target.Material.SetColor("_BaseColor", value);
                        }
                    }
                    break;
                case ColorableKind.MatGroupDye:
                    SetMatGroup(colorSet, target.MatGroupKey, "_DyeColor", value);
                    break;
                case ColorableKind.MatGroupRoot:
                    SetMatGroup(colorSet, target.MatGroupKey, "_RootColor", value);
                    break;
                case ColorableKind.MatGroupTip:
                    SetMatGroup(colorSet, target.MatGroupKey, "_TipColor", value);
                    break;
            }
        }

        private static void SetMatGroup(ColorableSet set, string key, string property, Color color)
        {
            if (set.MatGroups == null)
            {
                return;
            }
            if (!set.MatGroups.TryGetValue(key, out var materials))
            {
                return;
            }

            // Hair colours are opaque.
            var opaque = new Color(color.r, color.g, color.b);
            foreach (var material in materials)
            {
                if (material != null)
                {
                    material.SetColor(property, opaque);
                }
            }
        }

        /// <summary>
        /// Find everything on the instance that can be recoloured: UI images, raw images, materials
        /// with a main colour, and three-way hair materials (dye, root and tips, one entry each).
        /// </summary>
        private static ColorableSet DiscoverColorables(GameObject root, IReadOnlyDictionary<string, string> colorOverrides)
        {
            var images = root.GetComponentsInChildren<Image>(true);
            var rawImages = root.GetComponentsInChildren<RawImage>(true);
            var renderers = root.GetComponentsInChildren<Renderer>(true);

            var matGroups = new Dictionary<string, List<Material>>();
            var groupKeys = new List<string>();
            var colorMaterials = new List<Material>();

            foreach (var renderer in renderers)
            {
                foreach (var material in renderer.materials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    if (material.name.StartsWith("garvolin_3way_hair"))
                    {
                        if (!matGroups.TryGetValue(material.name, out var group))
                        {
                            group = new List<Material>();
                            matGroups[material.name] = group;
                            groupKeys.Add(material.name);
                        }
                        group.Add(material);
                    }
                    else if (material.HasProperty("_Color") || material.HasProperty("_BaseColor"))
                    {
                        colorMaterials.Add(material);
                    }
                }
            }

            int count = images.Length + rawImages.Length + colorMaterials.Count + groupKeys.Count * 3;
            var descriptors = new ColorableDescriptor[count];
            var targets = new ColorTarget[count];
            int index = 0;

            foreach (var image in images)
            {
                var c = image.color;
                string rawName = NameOf(image);
                descriptors[index] = new ColorableDescriptor(index, rawName, ResolveName(rawName, colorOverrides),
                    ColorableKind.Image, new Rgba(c.r, c.g, c.b, c.a), false);
                targets[index] = new ColorTarget(image);
                index++;
            }

            foreach (var rawImage in rawImages)
            {
                var c = rawImage.color;
                string rawName = NameOf(rawImage);
                descriptors[index] = new ColorableDescriptor(index, rawName, ResolveName(rawName, colorOverrides),
                    ColorableKind.RawImage, new Rgba(c.r, c.g, c.b, c.a), false);
                targets[index] = new ColorTarget(rawImage);
                index++;
            }

            foreach (var material in colorMaterials)
            {
                bool hasColor = material.HasProperty("_Color");
                var c = hasColor ? material.color : material.GetColor("_BaseColor");
                string rawName = material.name;
                bool hdr = IsHdr(material, hasColor ? "_Color" : "_BaseColor", c);
                descriptors[index] = new ColorableDescriptor(index, rawName, ResolveName(rawName, colorOverrides),
                    ColorableKind.Material, new Rgba(c.r, c.g, c.b, c.a), hdr);
                targets[index] = new ColorTarget(material);
                index++;
            }

            foreach (var key in groupKeys)
            {
                var first = matGroups[key][0];
                var dye = first.GetColor("_DyeColor");
                var rootColor = first.GetColor("_RootColor");
                var tip = first.GetColor("_TipColor");
                string dyeName = key + " Dye";
                string rootName = key + " Root";
                string tipName = key + " Tip";

                descriptors[index] = new ColorableDescriptor(index, dyeName, ResolveNameOrDefault(dyeName, colorOverrides, "Dye"),
                    ColorableKind.MatGroupDye, new Rgba(dye.r, dye.g, dye.b, 1f), IsHdr(first, "_DyeColor", dye));
                targets[index] = new ColorTarget(ColorableKind.MatGroupDye, key);
                index++;

                descriptors[index] = new ColorableDescriptor(index, rootName, ResolveNameOrDefault(rootName, colorOverrides, "Root"),
                    ColorableKind.MatGroupRoot, new Rgba(rootColor.r, rootColor.g, rootColor.b, 1f), IsHdr(first, "_RootColor", rootColor));
                targets[index] = new ColorTarget(ColorableKind.MatGroupRoot, key);
                index++;

                descriptors[index] = new ColorableDescriptor(index, tipName, ResolveNameOrDefault(tipName, colorOverrides, "Tips"),
                    ColorableKind.MatGroupTip, new Rgba(tip.r, tip.g, tip.b, 1f), IsHdr(first, "_TipColor", tip));
                targets[index] = new ColorTarget(ColorableKind.MatGroupTip, key);
                index++;
            }

            return new ColorableSet
            {
                Descriptors = descriptors,
                Targets = targets,
                MatGroups = matGroups,
            };
        }

        private static string NameOf(Component component)
        {
            if (component == null || component.gameObject == null)
            {
                return "(unnamed)";
            }

            return component.gameObject.name;
        }

        private static bool IsHdr(Material mat, string property, Color value)
        {
            if (value.maxColorComponent > 1f)
            {
                return true;
            }

            var shader = mat.shader;
            int propertyIndex = shader != null ? shader.FindPropertyIndex(property) : -1;
            return propertyIndex >= 0
                && (shader.GetPropertyFlags(propertyIndex) & UnityEngine.Rendering.ShaderPropertyFlags.HDR) != 0;
        }

        private static string ResolveName(string rawName, IReadOnlyDictionary<string, string> colorOverrides)
        {
            if (colorOverrides != null && colorOverrides.TryGetValue(rawName, out var label) && !string.IsNullOrEmpty(label))
            {
                return label;
            }

            return WithoutInstance(rawName);
        }

        private static string WithoutInstance(string rawName)
        {
            const string suffix = " (Instance)";
            string name = rawName ?? string.Empty;
            while (name.EndsWith(suffix, StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - suffix.Length);
            }

            return name.Length > 0 ? name : rawName;
        }

        private static string ResolveNameOrDefault(string rawName, IReadOnlyDictionary<string, string> colorOverrides, string defaultLabel)
        {
            if (colorOverrides != null && colorOverrides.TryGetValue(rawName, out var label) && !string.IsNullOrEmpty(label))
            {
                return label;
            }

            return defaultLabel;
        }

        /// <summary>
        /// Put the instance on its slot family's capture layer, unless its parent already sits on a
        /// non-default layer. A UI instance without its own canvas gets one.
        /// </summary>
        internal static void ApplyCaptureLayer(string slotKey, GameObject instance)
        {
            var parent = instance.transform.parent;
            if (parent != null && parent.gameObject.layer != 0)
            {
                return;
            }

            Slot? slot = SlotRegistry.FromKebab(slotKey);
            SlotAspect? aspect = null;
            if (slot.HasValue)
            {
                aspect = SlotRegistry.BaseAspectOf(slot.Value);
            }

            int layer = aspect.HasValue ? CaptureLayers.ForFamily(aspect.Value) : -1;
            if (layer < 0)
            {
                return;
            }

            if (instance.transform is RectTransform
                && instance.GetComponent<Canvas>() == null
                && instance.GetComponentInChildren<Graphic>(true) != null)
            {
                instance.AddComponent<Canvas>();
            }

            foreach (var t in instance.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Destroy a mount and what it owns: a model's own assets, or the instance's assets when it
        /// came from no bundle; a bundle mount releases its bundle instead.
        /// </summary>
        private void DestroyMount(GameObject instance, string bundleId)
        {
            if (instance != null && _hairOccluders.Remove(instance, out var occluder))
            {
                occluder.Release();
            }

            if (_models.Remove(instance, out var model))
            {
                DestroyMountTree(instance, false);
                model.DestroyAssets();
                return;
            }

            bool fromBundle = !string.IsNullOrEmpty(bundleId);
            DestroyMountTree(instance, !fromBundle);
            if (fromBundle)
            {
                ReleaseBundle(bundleId);
            }
        }

        private static void DestroyMountTree(GameObject go, bool destroySharedAssets)
        {
            if (go == null)
            {
                return;
            }

            var assets = new HashSet<UnityEngine.Object>();

            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    Collect(material, assets);
                    if (destroySharedAssets)
                    {
                        CollectTextures(material, assets);
                    }
                }
            }

            if (destroySharedAssets)
            {
                foreach (var meshFilter in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    Collect(meshFilter.sharedMesh, assets);
                }
                foreach (var skinned in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Collect(skinned.sharedMesh, assets);
                }
                foreach (var rawImage in go.GetComponentsInChildren<RawImage>(true))
                {
                    Collect(rawImage.texture, assets);
                }
                foreach (var image in go.GetComponentsInChildren<Image>(true))
                {
                    if (image.sprite == null)
                    {
                        continue;
                    }

                    Collect(image.sprite.texture, assets);
                    Collect(image.sprite, assets);
                }
            }

            UnityEngine.Object.Destroy(go);
            foreach (var asset in assets)
            {
                UnityEngine.Object.Destroy(asset);
            }
        }

        private static void CollectTextures(Material mat, HashSet<UnityEngine.Object> assets)
        {
            foreach (var propertyName in mat.GetTexturePropertyNames())
            {
                if (mat.HasProperty(propertyName))
                {
                    Collect(mat.GetTexture(propertyName), assets);
                }
            }
        }

        private static void Collect(UnityEngine.Object asset, HashSet<UnityEngine.Object> assets)
        {
            if (asset == null)
            {
                return;
            }
            if ((asset.hideFlags & HideFlags.DontSaveInBuild) != 0)
            {
                return;
            }

            assets.Add(asset);
        }

        // Bundle acquisition: each loaded bundle is held once in _loadedBundles, however many gear use
        // it. A bundle is either a locally encrypted `.faesab` container (when the reference requires
        // a grant) or a plain Unity AssetBundle.

        /// <summary>
        /// Hand over the bundle for <paramref name="bundleRef"/>, downloading and decrypting it only
        /// if nothing is using it already. The caller holds a reference and must give it back with
        /// <see cref="ReleaseBundle"/> once the gear mounted from it is gone.
        /// </summary>
        private Task<Result<AssetBundle>> AcquireBundleAsync(BundleRef bundleRef)
        {
            if (!bundleRef.IsValid)
            {
                return Task.FromResult(Result<AssetBundle>.Fail("Bundle reference needs both an id and a url."));
            }

            return _loadedBundles.AcquireAsync(bundleRef.Id, () => LoadBundleAsync(bundleRef));
        }

        /// <summary>
        /// One mount is gone (unmounted, overwritten, or discarded), so its hold on a shared bundle
        /// could be the last one, and a bundle nobody wears any more should not stay resident until
        /// the app closes.
        /// </summary>
        private void ReleaseBundle(string bundleId)
        {
            _loadedBundles.Release(bundleId);
        }

        private async Task<Result<AssetBundle>> LoadBundleAsync(BundleRef bundleRef)
        {
            if (bundleRef.RequiresGrant)
            {
                return await LoadEncryptedBundleAsync(bundleRef);
            }

            return await LoadPlaintextBundleAsync(bundleRef);
        }

        /// <summary>
        /// Plain Unity bundles are cached on disk as fetched; a cached file that fails to load is
        /// refetched.
        /// </summary>
        private async Task<Result<AssetBundle>> LoadPlaintextBundleAsync(BundleRef bundleRef)
        {
            string cachePath = TryGetCachePath(bundleRef);

            if (cachePath != null && File.Exists(cachePath))
            {
                var cachedBundle = await LoadFromFileAsync(cachePath);
                if (cachedBundle != null)
                {
                    return Result<AssetBundle>.Ok(cachedBundle);
                }

                _logger.LogWarning(
                    $"[UnityGearMounter] Cached bundle at '{cachePath}' failed to load; refetching.");
            }

            var fetchResult = await _bundleFetcher.FetchAsync(bundleRef.Id);
            if (!fetchResult.IsSuccess)
            {
                return Result<AssetBundle>.Fail(fetchResult.Error);
            }

            if (cachePath != null)
            {
                TryWriteCache(cachePath, fetchResult.Value);
            }

            var memoryBundle = await LoadFromMemoryAsync(fetchResult.Value);
            if (memoryBundle == null)
            {
                return Result<AssetBundle>.Fail("AssetBundle.LoadFromMemory returned null.");
            }

            return Result<AssetBundle>.Ok(memoryBundle);
        }

        /// <summary>
        /// Encrypted containers cache the CONTAINER (still encrypted at rest) and decrypt per load;
        /// an encrypted-flagged bundle without a loader, or a failed decrypt, fails the item loudly
        /// (rendering ciphertext would be silent corruption).
        /// </summary>
        private async Task<Result<AssetBundle>> LoadEncryptedBundleAsync(BundleRef bundleRef)
        {
            if (_encryptedBundles == null)
            {
                return Result<AssetBundle>.Fail(
                    $"Bundle '{bundleRef.Id}' is encrypted but no encrypted-bundle loader is composed.");
            }

            string containerPath = TryGetContainerPath(bundleRef);

            if (containerPath != null && File.Exists(containerPath))
            {
                var cachedBundle = await OpenCachedContainerAsync(containerPath);
                if (cachedBundle != null)
                {
                    return Result<AssetBundle>.Ok(cachedBundle);
                }
            }

            // Before downloading, try to rebind a container of the same bundle cached under another
            // scope to this one.
            var rebound = await TryRebindForeignContainerAsync(bundleRef, containerPath);
            if (rebound != null)
            {
                return Result<AssetBundle>.Ok(rebound);
            }

            var download = await _encryptedBundles.DownloadAsync(bundleRef.Id);
            if (!download.IsSuccess)
            {
                return Result<AssetBundle>.Fail(download.Error);
            }

            if (download.Value.ServerSaysNotEncrypted)
            {
                // The reference said encrypted but the server says the bundle is plain: load it as
                // the plaintext bundle it is rather than failing a working gear.
                return await LoadPlaintextBundleAsync(bundleRef);
            }

            if (download.Value.Container != null && containerPath != null)
            {
                TryWriteCache(containerPath, download.Value.Container);
            }

            var bundle = await LoadFromMemoryAsync(download.Value.Plaintext);
            if (bundle == null)
            {
                return Result<AssetBundle>.Fail(
                    "AssetBundle.LoadFromMemory returned null after decryption.");
            }

            return Result<AssetBundle>.Ok(bundle);
        }

        /// <summary>
        /// Turn another cached container of the same bundle into one for this scope, store it at
        /// <paramref name="targetPath"/> and load it. Returns null when there is no such container
        /// or none of them could be rebound; the caller falls back to a download.
        /// </summary>
        private async Task<AssetBundle> TryRebindForeignContainerAsync(BundleRef bundleRef, string targetPath)
        {
            if (targetPath == null)
            {
                return null;
            }

            string safeId = Sanitise(bundleRef.Id);
            if (string.IsNullOrEmpty(safeId))
            {
                return null;
            }

            string safeHash = Sanitise(bundleRef.ContentHash);
            string pattern = string.IsNullOrEmpty(safeHash)
                ? safeId + ".*.faesab"
                : safeId + "." + safeHash + ".*.faesab";

            string[] candidates;
            try
            {
                candidates = Directory.GetFiles(_cacheDir, pattern);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[UnityGearMounter] Could not scan the cache for rebindable containers: {ex.Message}");
                return null;
            }

            foreach (string candidate in candidates)
            {
                if (string.Equals(candidate, targetPath, StringComparison.Ordinal))
                {
                    // That one already failed to open, so it is not somebody else's copy, it is a
                    // broken one; rebind would fail on it again.
                    continue;
                }

                byte[] foreignContainer;
                try
                {
                    foreignContainer = File.ReadAllBytes(candidate);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        $"[UnityGearMounter] Could not read '{candidate}' while rebinding: {ex.Message}");
                    continue;
                }

                var rebound = await _encryptedBundles.RebindContainerAsync(foreignContainer);
                if (!rebound.IsSuccess)
                {
                    _logger.LogWarning(
                        $"[UnityGearMounter] Could not rebind '{candidate}': {rebound.Error}");
                    continue;
                }

                var opened = await _encryptedBundles.OpenContainerAsync(rebound.Value);
                if (!opened.IsSuccess)
                {
                    _logger.LogWarning(
                        $"[UnityGearMounter] Rebound '{candidate}' but it did not reopen: {opened.Error}");
                    continue;
                }

                TryWriteCache(targetPath, rebound.Value);

                var bundle = await LoadFromMemoryAsync(opened.Value);
                if (bundle != null)
                {
                    _logger.Log(
                        $"[UnityGearMounter] Rebound cached bundle '{bundleRef.Id}' to this device without downloading it.");
                    return bundle;
                }
            }

            return null;
        }

        /// <summary>
        /// Read the cached container, verify, decrypt and load it, in memory only. Null on any
        /// failure: the caller refetches rather than trusting a damaged or foreign cache entry.
        /// </summary>
        private async Task<AssetBundle> OpenCachedContainerAsync(string containerPath)
        {
            byte[] container;
            try
            {
                container = File.ReadAllBytes(containerPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[UnityGearMounter] Could not read cached container '{containerPath}': {ex.Message}");
                return null;
            }

            var opened = await _encryptedBundles.OpenContainerAsync(container);
            if (!opened.IsSuccess)
            {
                _logger.LogWarning(
                    $"[UnityGearMounter] Cached container '{containerPath}' did not open; refetching. {opened.Error}");
                return null;
            }

            var bundle = await LoadFromMemoryAsync(opened.Value);
            if (bundle == null)
            {
                _logger.LogWarning(
                    $"[UnityGearMounter] Cached container '{containerPath}' decrypted but did not load; refetching.");
            }

            return bundle;
        }

        private static Task<AssetBundle> LoadFromFileAsync(string path)
        {
            var tcs = new TaskCompletionSource<AssetBundle>();
            var op = AssetBundle.LoadFromFileAsync(path);
            op.completed += _ => tcs.SetResult(op.assetBundle);
            return tcs.Task;
        }

        private static Task<AssetBundle> LoadFromMemoryAsync(byte[] bytes)
        {
            var tcs = new TaskCompletionSource<AssetBundle>();
            var op = AssetBundle.LoadFromMemoryAsync(bytes);
            op.completed += _ => tcs.SetResult(op.assetBundle);
            return tcs.Task;
        }

        private string TryGetCachePath(BundleRef bundleRef)
        {
            string safeId = Sanitise(bundleRef.Id);
            if (string.IsNullOrEmpty(safeId))
            {
                return null;
            }

            string safeHash = Sanitise(bundleRef.ContentHash);
            string fileName = string.IsNullOrEmpty(safeHash)
                ? safeId + ".bundle"
                : safeId + "." + safeHash + ".bundle";

            return Path.Combine(_cacheDir, fileName);
        }

        /// <summary>
        /// The locally encrypted container cache entry, or null if the bundle id isn't usable as a
        /// filename.
        /// </summary>
        private string TryGetContainerPath(BundleRef bundleRef)
        {
            string safeId = Sanitise(bundleRef.Id);
            if (string.IsNullOrEmpty(safeId))
            {
                return null;
            }

            // The cache scope and the content hash are part of the name, so an entry of another
            // scope or of an older version is never taken for this one.
            string safeHash = Sanitise(bundleRef.ContentHash);
            string scope = Sanitise(_cacheScope) ?? "nobind";
            string fileName = string.IsNullOrEmpty(safeHash)
                ? safeId + "." + scope + ".faesab"
                : safeId + "." + safeHash + "." + scope + ".faesab";

            return Path.Combine(_cacheDir, fileName);
        }

        /// <summary>
        /// Strip path separators and other unsafe characters so the bundle id and the content hash are
        /// safe to use as file name segments.
        /// </summary>
        private static string Sanitise(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
            }

            return sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Write through a temp file then rename — a half-written file can't masquerade as a complete
        /// bundle on the next run. Cache failure is non-fatal: log it and keep going; the next session
        /// will just refetch.
        /// </summary>
        private void TryWriteCache(string path, byte[] bytes)
        {
            string tempPath = path + ".tmp";

            try
            {
                File.WriteAllBytes(tempPath, bytes);

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(tempPath, path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[UnityGearMounter] Cache write failed for '{path}': {ex.Message}");

                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(
                        $"[UnityGearMounter] Could not remove temp cache file '{tempPath}': {cleanupEx.Message}");
                }
            }
        }
    }
}
