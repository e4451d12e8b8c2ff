/*
 * Keeps a signed-in account's uploaded images and models on local disk and lists them as inventory
 * items. Every operation first resolves the account folder from the access token's subject claim,
 * then reads or rewrites that folder's JSON manifest, which decides which items exist. New uploads
 * and the square icons made for images go in its Images, Models and Icons subfolders. Loading also
 * moves entries from a machine-level manifest into the account's. The public methods work
 * synchronously and return completed tasks, and file or manifest errors come back as failed
 * Results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Runtime.Capture;
using Newtonsoft.Json;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Files
{
    public sealed class UnityUserContentRepository : IUserContentRepository
    {
        private const string ManifestFileName = "manifest.json";
        private const string ImagesDirName = "Images";
        private const string ModelsDirName = "Models";
        private const string IconsDirName = "Icons";
        private const string ImageKind = "image";
        private const string ModelKind = "model";
        /// <summary>
        /// Width and height, in pixels, of the square icon WriteIcon renders for each image.
        /// </summary>
        private const int IconSize = 512;

        private readonly ISessionTokenStore _tokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;
        /// <summary>
        /// Machine-level folder: persistentDataPath/UserContent. Account folders are subfolders of
        /// it, and it also holds the machine manifest and the shared Images folder.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// File URI of the bundled placeholder in streaming assets that ToDto gives every model as
        /// its icon.
        /// </summary>
        private readonly string _modelIconUrl;

        public UnityUserContentRepository(ISessionTokenStore tokenStore, IJwtClaimsReader claimsReader, ILogger logger)
        {
            _tokenStore = tokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
            _root = Path.Combine(Application.persistentDataPath, "UserContent");
            _modelIconUrl = new Uri(Path.Combine(Application.streamingAssetsPath, IconsDirName, "uploaded-model.png")).AbsoluteUri;
        }

        /// <summary>
        /// Because of Task.FromResult, the copy, icon render and manifest write all run on the
        /// caller's thread before the task is returned.
        /// </summary>
        public Task<Result<InventoryItemDto>> SaveImageAsync(string itemId, string slotKey, string sourcePath) =>
            Task.FromResult(Save(itemId, slotKey, sourcePath, ImageKind));

        public Task<Result<InventoryItemDto>> SaveModelAsync(string itemId, string slotKey, string sourcePath) =>
            Task.FromResult(Save(itemId, slotKey, sourcePath, ModelKind));

        public Task<Result<bool>> RemoveAsync(string itemId) =>
            Task.FromResult(Remove(itemId));

        public Task<Result<IReadOnlyList<InventoryItemDto>>> LoadAllAsync() =>
            Task.FromResult(LoadAll());

        /// <summary>
        /// Copies the source into the account's Images or Models folder under the item id plus the
        /// source extension, makes the icon for images, then upserts the manifest entry; id "a1"
        /// from "C:/x/Cat.JPG" becomes Images/a1.JPG named "Cat".
        /// </summary>
        private Result<InventoryItemDto> Save(string itemId, string slotKey, string sourcePath, string kind)
        {
            if (string.IsNullOrEmpty(itemId))
                return Result<InventoryItemDto>.Fail("itemId is required.");
            if (string.IsNullOrEmpty(sourcePath))
                return Result<InventoryItemDto>.Fail("sourcePath is required.");
            if (!File.Exists(sourcePath))
                return Result<InventoryItemDto>.Fail($"Source file not found: {sourcePath}");

            var rootResult = ResolveAccountRoot();
            if (!rootResult.IsSuccess) return Result<InventoryItemDto>.Fail(rootResult.Error);
            var accountRoot = rootResult.Value;

            var fileName = Path.GetFileName(sourcePath);
            var baseName = Path.GetFileNameWithoutExtension(sourcePath);
            var entry = new ManifestEntry
            {
                id = itemId,
                name = string.IsNullOrEmpty(baseName) ? "Uploaded Item" : baseName,
                description = $"Uploaded from {fileName}",
                fileName = itemId + Path.GetExtension(sourcePath),
                createdAtUtc = DateTime.UtcNow,
                kind = kind,
                slotKey = slotKey,
            };

            try
            {
                var destPath = FilePath(accountRoot, entry);
                Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                // Overwrite lets a re-upload under the same id and extension replace the earlier
                // file.
                File.Copy(sourcePath, destPath, overwrite: true);

                // For images, decode once and keep a square icon so the item row and the
                // detail panel never try to decode a full-size picture.
                if (kind == ImageKind && !WriteIcon(accountRoot, entry))
                {
                    // The copy is removed so an undecodable file doesn't linger without a manifest
                    // entry.
                    File.Delete(destPath);
                    return Result<InventoryItemDto>.Fail($"'{fileName}' isn't an image that can be opened.");
                }

                var manifest = ReadManifest(accountRoot);
                // Dropping any earlier entry with this id before adding keeps ids unique, so
                // saving again acts as a replace.
                manifest.RemoveAll(e => e.id == itemId);
                manifest.Add(entry);
                // The manifest is written last, so a failure in the copy or icon step leaves no
                // entry pointing at a half-made item.
                WriteManifest(accountRoot, manifest);
                return Result<InventoryItemDto>.Ok(ToDto(accountRoot, entry));
            }
            catch (Exception e)
            {
                return Result<InventoryItemDto>.Fail("Failed to save upload: " + e.Message);
            }
        }

        private Result<bool> Remove(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
                return Result<bool>.Fail("itemId is required.");

            var rootResult = ResolveAccountRoot();
            if (!rootResult.IsSuccess) return Result<bool>.Fail(rootResult.Error);
            var accountRoot = rootResult.Value;

            ManifestEntry removed;
            try
            {
                var manifest = ReadManifest(accountRoot);
                removed = manifest.Find(e => e.id == itemId);
                if (removed == null) return Result<bool>.Ok(true); // already gone
                manifest.Remove(removed);
                WriteManifest(accountRoot, manifest);
            }
            catch (Exception e)
            {
                return Result<bool>.Fail("Failed to remove upload: " + e.Message);
            }

            // The manifest entry is what decides whether an item exists, so it has to be
            // the authoritative step. A leftover file can only waste disk space.
            TryDelete(itemId, FilePath(accountRoot, removed));
            // The icon path comes from the account folder even for entries moved in from the
            // machine manifest.
            TryDelete(itemId, IconPath(accountRoot, removed.id));
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Errors are logged rather than returned, because the manifest change has already removed
        /// the item.
        /// </summary>
        private void TryDelete(string itemId, string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[UserContent] Removed '{itemId}' but left a file behind: {e.Message}");
            }
        }

        /// <summary>
        /// Lists the account's items in manifest order; entries whose file is missing are left out
        /// of the result but stay in the manifest.
        /// </summary>
        private Result<IReadOnlyList<InventoryItemDto>> LoadAll()
        {
            var rootResult = ResolveAccountRoot();
            if (!rootResult.IsSuccess) return Result<IReadOnlyList<InventoryItemDto>>.Fail(rootResult.Error);
            var accountRoot = rootResult.Value;

            try
            {
                // This machine may hold uploads kept from before anyone signed in;
                // move those into the account that is signed in now.
                ClaimMachineUploads(accountRoot);

                var manifest = ReadManifest(accountRoot);
                var dtos = new List<InventoryItemDto>(manifest.Count);
                foreach (var entry in manifest)
                {
                    // Skip entries whose file has gone missing rather than failing the whole load.
                    if (!File.Exists(FilePath(accountRoot, entry))) continue;

                    var isModel = entry.kind == ModelKind;
                    // The result of WriteIcon isn't checked, because ToDto falls back to the
                    // full-size file when no icon exists.
                    if (!isModel && !File.Exists(IconPath(accountRoot, entry.id)))
                    {
                        // No icon on disk yet — make one now.
                        WriteIcon(accountRoot, entry);
                    }
                    dtos.Add(ToDto(accountRoot, entry));
                }
                return Result<IReadOnlyList<InventoryItemDto>>.Ok(dtos);
            }
            catch (Exception e)
            {
                return Result<IReadOnlyList<InventoryItemDto>>.Fail("Failed to load user content: " + e.Message);
            }
        }

        /// <summary>
        /// Builds a DTO marked as a free, unpublished local upload with no slots or asset bundles,
        /// and fills the local image or model path by kind.
        /// </summary>
        private InventoryItemDto ToDto(string root, ManifestEntry entry)
        {
            var filePath = FilePath(root, entry);
            var isModel = entry.kind == ModelKind;
            var iconPath = IconPath(root, entry.id);

            // Point icon_url at the small square icon when there is one, rather than at the
            // full-size picture. Models have no icon of their own, so they share the
            // bundled placeholder.
            var iconUrl = isModel
                ? _modelIconUrl
                : new Uri(File.Exists(iconPath) ? iconPath : filePath).AbsoluteUri;

            return new InventoryItemDto
            {
                id = entry.id,
                name = entry.name,
                description = entry.description,
                icon_url = iconUrl,
                is_free = true,
                is_published = false,
                slots = Array.Empty<InventoryItemSlotDto>(),
                assetbundles = Array.Empty<InventoryAssetBundleDto>(),
                is_local_upload = true,
                local_image_path = isModel ? null : filePath,
                local_model_path = isModel ? filePath : null,
                local_slot_key = entry.slotKey,
            };
        }

        /// <summary>
        /// Decodes the item's file and writes a 512x512 PNG to Icons/&lt;id&gt;.png. Returns false
        /// if the source is missing, can't be decoded, or rendering or writing throws; the texture
        /// is destroyed in every case.
        /// </summary>
        private bool WriteIcon(string root, ManifestEntry entry)
        {
            var sourcePath = FilePath(root, entry);
            if (!File.Exists(sourcePath)) return false;

            // The 2x2 size is only a starting point; LoadImage resizes the texture to the decoded
            // image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
            try
            {
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(sourcePath)))
                    return false; // not a format Unity can decode

                texture.filterMode = FilterMode.Trilinear;
                var png = AspectFillCrop.RenderPng(texture, IconSize, IconSize, TextureFormat.RGBA32);

                var iconPath = IconPath(root, entry.id);
                Directory.CreateDirectory(Path.GetDirectoryName(iconPath));
                File.WriteAllBytes(iconPath, png);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[UserContent] No icon made for '{entry.id}': {e.Message}");
                return false;
            }
            finally
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        // Uploads saved before anyone signed in are listed in the machine-level UserContent
        // manifest. Once an account is signed in, those entries are handed over to it and
        // the machine-level manifest is deleted.
        private void ClaimMachineUploads(string accountRoot)
        {
            // Once the machine manifest is deleted, this returns at once, so each machine manifest
            // is merged once.
            var machineManifestPath = Path.Combine(_root, ManifestFileName);
            if (!File.Exists(machineManifestPath)) return;

            var machine = ReadManifest(_root);
            var account = ReadManifest(accountRoot);
            foreach (var entry in machine)
            {
                // On an id clash the account's entry wins and the machine entry is dropped.
                if (account.Exists(e => e.id == entry.id)) continue;
                // Images live in the machine-level Images folder, shared by every
                // account. Pointing a moved image at the account folder would miss it.
                entry.machineFolder = true;
                account.Add(entry);
            }
            WriteManifest(accountRoot, account);

            // Deleting only after the account manifest is written means a failure before this
            // point leaves the entries to be claimed on the next load.
            File.Delete(machineManifestPath);
            _logger.Log($"[UserContent] Gave the signed-in account the {machine.Count} upload(s) kept for this machine.");
        }

        /// <summary>
        /// The account folder is _root/&lt;subject&gt;; subject "user|42.x" maps to
        /// UserContent/user_42_x. Without a token or subject it fails, so every operation refuses
        /// to work while signed out.
        /// </summary>
        private Result<string> ResolveAccountRoot()
        {
            var token = _tokenStore.AccessToken;
            if (string.IsNullOrEmpty(token))
                return Result<string>.Fail("Not signed in — uploads are kept per account.");

            var subject = _claimsReader.ReadSubject(token);
            if (string.IsNullOrEmpty(subject))
                return Result<string>.Fail("Access token carries no 'sub' claim; cannot tell whose uploads these are.");

            return Result<string>.Ok(Path.Combine(_root, SanitiseFileName(subject)));
        }

        // Images live with the other user uploads. Models keep their own directory.
        private string FilePath(string root, ManifestEntry entry)
        {
            // Entries moved from the machine manifest resolve to the shared _root/Images folder,
            // whatever their kind.
            if (entry.machineFolder)
                return Path.Combine(_root, ImagesDirName, entry.fileName);

            var folder = entry.kind == ModelKind ? ModelsDirName : ImagesDirName;
            return Path.Combine(root, folder, entry.fileName);
        }

        private static string IconPath(string root, string itemId) =>
            Path.Combine(root, IconsDirName, itemId + ".png");

        private static List<ManifestEntry> ReadManifest(string root)
        {
            var manifestPath = Path.Combine(root, ManifestFileName);
            // A missing manifest reads as an empty list, which is how a new account starts.
            if (!File.Exists(manifestPath)) return new List<ManifestEntry>();

            try
            {
                // A file holding JSON null also gives an empty list; IO errors aren't caught here
                // and reach the caller's try block.
                return JsonConvert.DeserializeObject<List<ManifestEntry>>(File.ReadAllText(manifestPath))
                       ?? new List<ManifestEntry>();
            }
            catch (JsonException)
            {
                // A manifest we can't read shouldn't brick the marketplace; start fresh.
                return new List<ManifestEntry>();
            }
        }

        private static void WriteManifest(string root, List<ManifestEntry> manifest)
        {
            Directory.CreateDirectory(root);
            var manifestPath = Path.Combine(root, ManifestFileName);
            // The manifest is written to a .tmp file and then swapped in, so a write that stops
            // partway leaves the old manifest rather than a half-written one.
            var tempPath = manifestPath + ".tmp";
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(manifest));
            // File.Replace needs an existing target, so the first write moves the temp file
            // instead.
            if (File.Exists(manifestPath)) File.Replace(tempPath, manifestPath, null);
            else File.Move(tempPath, manifestPath);
        }

        private static string SanitiseFileName(string value)
        {
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                // Only ASCII letters, digits, '-' and '_' are kept; any other character becomes
                // '_', so the length stays the same.
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) chars[i] = '_';
            }
            return new string(chars);
        }

        /// <summary>
        /// Json.NET serializes it as-is, so the lowercase property names are the manifest's JSON
        /// keys; renaming one would stop existing manifests from filling it.
        /// </summary>
        private sealed class ManifestEntry
        {
            public string id { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string fileName { get; set; }
            public DateTime createdAtUtc { get; set; }
            public string kind { get; set; }
            public string slotKey { get; set; }

            // Uploaded before anyone signed in, so the file still lives in the
            // machine-level Images folder rather than the account's.
            public bool machineFolder { get; set; }
        }
    }
}
