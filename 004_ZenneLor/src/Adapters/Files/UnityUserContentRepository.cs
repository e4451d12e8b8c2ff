using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Runtime.Adapters.Media;
using VelvoVo.ZenneLor.Runtime.Capture;
using Newtonsoft.Json;
using UnityEngine;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Files
{
    // The user-content repository for a full Unity player: copies the user-chosen file into persistentDataPath,
    // keeps a manifest of them, and hands the rest of the app back as InventoryItemDtos with local_image_path
    // (or local_video_path / local_model_path) filled.
    // Uploads are kept per signed-in account, so whoever signs in sees the ones they uploaded. Uploads listed in
    // the machine-wide manifest are taken over by the first account that loads its library.
    public sealed class UnityUserContentRepository : IUserContentRepository
    {
        private const string ManifestFileName = "manifest.json";
        private const string ImagesDirName = "Images";
        private const string VideosDirName = "Videos";
        private const string ModelsDirName = "Models";
        private const string IconsDirName = "Icons";
        private const string ImageKind = "image";
        private const string VideoKind = "video";
        private const string ModelKind = "model";
        // Width and height of the square preview picture written for each upload.
        private const int IconSize = 512;

        private readonly ISessionTokenStore _tokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;
        private readonly string _root;
        private readonly string _modelIconUrl;

        public UnityUserContentRepository(ISessionTokenStore tokenStore, IJwtClaimsReader claimsReader, ILogger logger)
        {
            _tokenStore = tokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
            _root = Path.Combine(Application.persistentDataPath, "UserContent");
            _modelIconUrl = new Uri(Path.Combine(Application.streamingAssetsPath, IconsDirName, "uploaded-model.png")).AbsoluteUri;
        }

        public Task<Result<InventoryItemDto>> SaveImageAsync(string itemId, string slotKey, string sourcePath)
        {
            return Task.FromResult(SaveImage(itemId, slotKey, sourcePath));
        }

        public async Task<Result<InventoryItemDto>> SaveVideoAsync(string itemId, string slotKey, string sourcePath)
        {
            Result<(string Root, ManifestEntry Entry)> begun = BeginSave(itemId, slotKey, sourcePath, VideoKind);
            if (!begun.IsSuccess)
            {
                return Result<InventoryItemDto>.Fail(begun.Error);
            }
            (string root, ManifestEntry entry) = begun.Value;
            string dest = FilePath(root, entry);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                await Task.Run(() => File.Copy(sourcePath, dest, true));
                Result<bool> thumbnailed = await WriteVideoIconAsync(root, entry);
                if (!thumbnailed.IsSuccess)
                {
                    // A file that won't open is worse left behind than not kept at all.
                    TryDelete(itemId, dest);
                    return Result<InventoryItemDto>.Fail($"'{Path.GetFileName(sourcePath)}' isn't a video that can be played: {thumbnailed.Error}");
                }
                return Result<InventoryItemDto>.Ok(Register(root, entry));
            }
            catch (Exception e)
            {
                TryDelete(itemId, dest);
                return Result<InventoryItemDto>.Fail($"Failed to save upload: {e.Message}");
            }
        }

        public async Task<Result<InventoryItemDto>> SaveModelAsync(string itemId, string slotKey, string sourcePath, byte[] glb, byte[] iconPng)
        {
            Result<(string Root, ManifestEntry Entry)> begun = BeginSave(itemId, slotKey, sourcePath, ModelKind);
            if (!begun.IsSuccess)
            {
                return Result<InventoryItemDto>.Fail(begun.Error);
            }
            (string root, ManifestEntry entry) = begun.Value;
            // Always the .glb, whatever the source was — that's what gets written and loaded back in.
            entry.fileName = $"{itemId}.glb";
            string dest = FilePath(root, entry);
            string iconPath = IconPath(root, itemId);
            try
            {
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.WriteAllBytes(dest, glb);
                    if (iconPng != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(iconPath));
                        File.WriteAllBytes(iconPath, iconPng);
                    }
                });
                return Result<InventoryItemDto>.Ok(Register(root, entry));
            }
            catch (Exception e)
            {
                TryDelete(itemId, dest);
                TryDelete(itemId, iconPath);
                return Result<InventoryItemDto>.Fail($"Failed to save upload: {e.Message}");
            }
        }

        public Task<Result<bool>> RemoveAsync(string itemId)
        {
            return Task.FromResult(Remove(itemId));
        }

        public Task<Result<IReadOnlyList<InventoryItemDto>>> LoadAllAsync()
        {
            return Task.FromResult(LoadAll());
        }

        // Where a save starts from — the source checked, the owning account folder found, and the manifest
        // entry for it worked out — so an image, a video and a model each only have to say what's unique to
        // them, which is the one part of getting it into the folder.
        private Result<(string Root, ManifestEntry Entry)> BeginSave(string itemId, string slotKey, string sourcePath, string kind)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<(string, ManifestEntry)>.Fail("itemId is required.");
            }
            if (string.IsNullOrEmpty(sourcePath))
            {
                return Result<(string, ManifestEntry)>.Fail("sourcePath is required.");
            }
            if (!File.Exists(sourcePath))
            {
                return Result<(string, ManifestEntry)>.Fail($"Source file not found: {sourcePath}");
            }
            Result<string> rootResult = ResolveAccountRoot();
            if (!rootResult.IsSuccess)
            {
                return Result<(string, ManifestEntry)>.Fail(rootResult.Error);
            }
            string fileNameNoExt = Path.GetFileNameWithoutExtension(sourcePath);
            var entry = new ManifestEntry
            {
                id = itemId,
                name = string.IsNullOrEmpty(fileNameNoExt) ? "Uploaded Item" : fileNameNoExt,
                description = $"Uploaded from {Path.GetFileName(sourcePath)}",
                fileName = itemId + Path.GetExtension(sourcePath),
                createdAtUtc = DateTime.UtcNow,
                kind = kind,
                slotKey = slotKey,
            };
            return Result<(string, ManifestEntry)>.Ok((rootResult.Value, entry));
        }

        private Result<InventoryItemDto> SaveImage(string itemId, string slotKey, string sourcePath)
        {
            Result<(string Root, ManifestEntry Entry)> begun = BeginSave(itemId, slotKey, sourcePath, ImageKind);
            if (!begun.IsSuccess)
            {
                return Result<InventoryItemDto>.Fail(begun.Error);
            }
            (string root, ManifestEntry entry) = begun.Value;

            try
            {
                string dest = FilePath(root, entry);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(sourcePath, dest, true);
                // An image that can't be decoded into a thumbnail isn't kept.
                if (!WriteIcon(root, entry))
                {
                    File.Delete(dest);
                    return Result<InventoryItemDto>.Fail($"'{Path.GetFileName(sourcePath)}' isn't an image that can be opened.");
                }
                return Result<InventoryItemDto>.Ok(Register(root, entry));
            }
            catch (Exception e)
            {
                return Result<InventoryItemDto>.Fail($"Failed to save upload: {e.Message}");
            }
        }

        // Written last: a file is only in the library once it's there to play, and an interrupted save leaves
        // the folder without it rather than with a manifest entry pointing at a file that's missing.
        private InventoryItemDto Register(string root, ManifestEntry entry)
        {
            List<ManifestEntry> manifest = ReadManifest(root);
            manifest.RemoveAll(e => e.id == entry.id);
            manifest.Add(entry);
            WriteManifest(root, manifest);
            return ToDto(root, entry);
        }

        private Result<bool> Remove(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }
            Result<string> root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<bool>.Fail(root.Error);
            }
            ManifestEntry entry;
            try
            {
                List<ManifestEntry> manifest = ReadManifest(root.Value);
                entry = manifest.Find(e => e.id == itemId);
                if (entry == null)
                {
                    // Already gone — a Remove whose save lost a race is the cleanup we wanted either way.
                    return Result<bool>.Ok(true);
                }
                manifest.Remove(entry);
                WriteManifest(root.Value, manifest);
            }
            catch (Exception e)
            {
                return Result<bool>.Fail($"Failed to remove upload: {e.Message}");
            }
            TryDelete(itemId, FilePath(root.Value, entry));
            TryDelete(itemId, IconPath(root.Value, entry.id));
            return Result<bool>.Ok(true);
        }

        // What's left behind when the file can't be deleted afterwards is invisible in the library by then,
        // so worth saying — rather than silently taking the disk space with it.
        private void TryDelete(string itemId, string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[UserContent] Removed '{itemId}' but left a file behind: {e.Message}");
            }
        }

        private Result<IReadOnlyList<InventoryItemDto>> LoadAll()
        {
            Result<string> rootResult = ResolveAccountRoot();
            if (!rootResult.IsSuccess)
            {
                return Result<IReadOnlyList<InventoryItemDto>>.Fail(rootResult.Error);
            }
            string root = rootResult.Value;
            try
            {
                ClaimMachineUploads(root);
                List<ManifestEntry> manifest = ReadManifest(root);
                var items = new List<InventoryItemDto>(manifest.Count);
                foreach (ManifestEntry entry in manifest)
                {
                    if (!File.Exists(FilePath(root, entry)))
                    {
                        // A file can vanish without its manifest entry — power loss mid-write, a system cleanup,
                        // a user deleting the folder. Skipping the orphan beats handing back a path that leads
                        // nowhere.
                        continue;
                    }
                    // An image missing its thumbnail gets one written back. A video's thumbnail is never
                    // backfilled this way: deriving one means opening a player.
                    if (IsImage(entry) && !File.Exists(IconPath(root, entry.id)))
                    {
                        WriteIcon(root, entry);
                    }
                    items.Add(ToDto(root, entry));
                }
                return Result<IReadOnlyList<InventoryItemDto>>.Ok(items);
            }
            catch (Exception e)
            {
                return Result<IReadOnlyList<InventoryItemDto>>.Fail($"Failed to load user content: {e.Message}");
            }
        }

        private InventoryItemDto ToDto(string root, ManifestEntry entry)
        {
            string fullPath = FilePath(root, entry);
            return new InventoryItemDto
            {
                id = entry.id,
                name = entry.name,
                description = entry.description,
                icon_url = IconUrl(root, entry),
                is_free = true,
                is_published = false,
                slots = Array.Empty<InventoryItemSlotDto>(),
                assetbundles = Array.Empty<InventoryAssetBundleDto>(),
                is_local_upload = true,
                local_image_path = IsImage(entry) ? fullPath : null,
                local_video_path = entry.kind == VideoKind ? fullPath : null,
                local_model_path = entry.kind == ModelKind ? fullPath : null,
                local_slot_key = entry.slotKey,
            };
        }

        // Manifests written before video support have no kind — they're all images.
        private static bool IsImage(ManifestEntry entry) => entry.kind != VideoKind && entry.kind != ModelKind;

        // The upload's own thumbnail when there is one.
        private string IconUrl(string root, ManifestEntry entry)
        {
            string icon = IconPath(root, entry.id);
            if (File.Exists(icon))
            {
                return new Uri(icon).AbsoluteUri;
            }
            // A model without its own render shares one default picture.
            if (entry.kind == ModelKind)
            {
                return _modelIconUrl;
            }
            // An image falls back to its own file; a video without a thumbnail has none.
            return IsImage(entry) ? new Uri(FilePath(root, entry)).AbsoluteUri : null;
        }

        private bool WriteIcon(string root, ManifestEntry entry)
        {
            string source = FilePath(root, entry);
            if (!File.Exists(source))
            {
                return false;
            }
            var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            try
            {
                if (!decoded.LoadImage(File.ReadAllBytes(source)))
                {
                    return false;
                }
                decoded.filterMode = FilterMode.Trilinear;
                // The source can be any proportion; a fixed card is square, and is cropped rather than
                // stretched.
                WriteIconFile(root, entry, decoded);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[UserContent] No icon made for '{entry.id}': {e.Message}");
                return false;
            }
            finally
            {
                UnityEngine.Object.Destroy(decoded);
            }
        }

        // A video's icon is a frame opened through VideoFile, which needs a VideoPlayer on a GameObject;
        // both are destroyed once the icon is written.
        private async Task<Result<bool>> WriteVideoIconAsync(string root, ManifestEntry entry)
        {
            var host = new GameObject("Video Icon");
            RenderTexture first = null;
            try
            {
                Result<RenderTexture> firstResult = await VideoFile.OpenAsync(host.AddComponent<UnityEngine.Video.VideoPlayer>(), FilePath(root, entry));
                if (!firstResult.IsSuccess)
                {
                    return Result<bool>.Fail(firstResult.Error);
                }
                first = firstResult.Value;
                first.filterMode = FilterMode.Trilinear;
                // Whatever shape the video is in, the card is a square, and is cropped rather than stretched.
                WriteIconFile(root, entry, first);
                return Result<bool>.Ok(true);
            }
            finally
            {
                UnityEngine.Object.Destroy(host);
                if (first != null)
                {
                    UnityEngine.Object.Destroy(first);
                }
            }
        }

        // Scaled down to IconSize wherever the source came from.
        // Aspect-filled and centre-cropped rather than letterboxed: the card is a square, and a 16:9 still in
        // a square is mostly black.
        private static void WriteIconFile(string root, ManifestEntry entry, Texture source)
        {
            byte[] png = AspectFillCrop.RenderPng(source, IconSize, IconSize, TextureFormat.RGBA32);

            string iconPath = IconPath(root, entry.id);
            Directory.CreateDirectory(Path.GetDirectoryName(iconPath));
            File.WriteAllBytes(iconPath, png);
        }

        // Uploads listed in the machine-wide manifest are taken over by the signed-in account, so they carry
        // across to it rather than being lost.
        private void ClaimMachineUploads(string accountRoot)
        {
            string machineManifest = Path.Combine(_root, ManifestFileName);
            if (!File.Exists(machineManifest))
            {
                return;
            }
            List<ManifestEntry> machine = ReadManifest(_root);
            List<ManifestEntry> account = ReadManifest(accountRoot);
            foreach (ManifestEntry entry in machine)
            {
                if (!account.Exists(e => e.id == entry.id))
                {
                    // Its file stays in the machine folder; only the entry moves.
                    entry.machineFolder = true;
                    account.Add(entry);
                }
            }
            WriteManifest(accountRoot, account);
            File.Delete(machineManifest);
            _logger.Log($"[UserContent] Gave the signed-in account the {machine.Count} upload(s) kept for this machine.");
        }

        private Result<string> ResolveAccountRoot()
        {
            string token = _tokenStore.AccessToken;
            if (string.IsNullOrEmpty(token))
            {
                return Result<string>.Fail("Not signed in — uploads are kept per account.");
            }
            string subject = _claimsReader.ReadSubject(token);
            if (string.IsNullOrEmpty(subject))
            {
                return Result<string>.Fail("Access token carries no 'sub' claim; cannot tell whose uploads these are.");
            }
            return Result<string>.Ok(Path.Combine(_root, SanitiseFileName(subject)));
        }

        // An upload taken over from the machine folder still has its file in that folder's Images.
        private string FilePath(string root, ManifestEntry entry)
        {
            if (entry.machineFolder)
            {
                return Path.Combine(_root, ImagesDirName, entry.fileName);
            }
            return Path.Combine(root, FolderOf(entry), entry.fileName);
        }

        private static string FolderOf(ManifestEntry entry)
        {
            switch (entry.kind)
            {
                case ModelKind:
                    return ModelsDirName;
                case VideoKind:
                    return VideosDirName;
                default:
                    return ImagesDirName;
            }
        }

        // One per upload, under the account folder it was looked up from.
        private static string IconPath(string root, string itemId)
        {
            return Path.Combine(root, IconsDirName, itemId + ".png");
        }

        private static List<ManifestEntry> ReadManifest(string root)
        {
            string manifestPath = Path.Combine(root, ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                return new List<ManifestEntry>();
            }
            try
            {
                return JsonConvert.DeserializeObject<List<ManifestEntry>>(File.ReadAllText(manifestPath)) ?? new List<ManifestEntry>();
            }
            catch (JsonException)
            {
                // A manifest corrupted by an interrupted write is worse left unrecovered — falling back to an
                // empty list at least lets the user start over, where re-throwing would lock them out forever.
                return new List<ManifestEntry>();
            }
        }

        // Written to a sibling and moved into place, so a reader that lands mid-save sees the old manifest
        // rather than half of a new one.
        private static void WriteManifest(string root, List<ManifestEntry> manifest)
        {
            Directory.CreateDirectory(root);
            string manifestPath = Path.Combine(root, ManifestFileName);
            string tempPath = manifestPath + ".tmp";
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(manifest));
            if (File.Exists(manifestPath))
            {
                File.Replace(tempPath, manifestPath, null);
            }
            else
            {
                File.Move(tempPath, manifestPath);
            }
        }

        private static string SanitiseFileName(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
                if (!ok)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        private sealed class ManifestEntry
        {
            public string id { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string fileName { get; set; }
            public DateTime createdAtUtc { get; set; }
            // "image", "video" or "model"; null on entries written before videos and models were a thing.
            public string kind { get; set; }
            // The slot this item was uploaded for.
            public string slotKey { get; set; }
            // True for an upload taken over from the machine folder; its file stays there.
            public bool machineFolder { get; set; }
        }
    }
}
