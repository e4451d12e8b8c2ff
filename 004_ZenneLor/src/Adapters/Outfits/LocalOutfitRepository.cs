/*
 * Keeps each signed-in account's outfits as JSON files on disk, in one folder per account under
 * the persistent data path. Records sit in one subfolder per slot category, and PNG thumbnails sit
 * in a shared Thumbnails folder. Every operation that touches the store first resolves the account
 * folder from the access token's subject, then takes one semaphore, so reads, writes and deletes
 * never interleave. Besides save, update, list and delete, it imports server outfits once (a flag
 * in a meta file guards this), gives shipped starter outfits at most once per account, and packs
 * or unpacks a single outfit as a zip archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Outfits;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Outfits
{
    public sealed class LocalOutfitRepository : IOutfitRepository, ILocalOutfitStore, IOutfitArchiver
    {
        /// <summary>
        /// Stamped into the version field of every StoreMeta created here; nothing in this class
        /// reads it back.
        /// </summary>
        private const int MetaVersion = 1;
        /// <summary>
        /// The meta and starters files sit directly in the account folder, next to the category
        /// subfolders, so the per-category record scans never pick them up.
        /// </summary>
        private const string MetaFileName = "_store.json";
        private const string StartersFileName = "_starters.json";
        private const string ThumbnailsDirName = "Thumbnails";
        /// <summary>
        /// ReadLibraryAsync scans with the literal pattern "*.json", so changing this extension
        /// also means changing that pattern.
        /// </summary>
        private const string RecordExtension = ".json";

        /// <summary>
        /// Written into every exported manifest. ReadArchive refuses manifests with a higher number
        /// and treats zero or below as not an outfit at all.
        /// </summary>
        private const int ArchiveFormatVersion = 2;
        private const string ArchiveManifestEntry = "manifest.json";
        private const string ArchiveRecordEntry = "outfit.json";
        private const string ArchiveThumbnailEntry = "thumbnail.png";

        /// <summary>
        /// Compared with the leading bytes of a chosen file, so anything that does not start this
        /// way is refused before a ZipArchive is ever built over it.
        /// </summary>
        private static readonly byte[] ZipSignature = { 0x50, 0x4B, 0x03, 0x04 };

        private readonly ISessionTokenStore _tokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;
        private readonly string _root;
        /// <summary>
        /// One permit, so every store operation on this instance runs alone. SemaphoreSlim is not
        /// reentrant: a method already holding it must only call the private helpers, never another
        /// public method that waits on it, or it deadlocks.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _gate = new System.Threading.SemaphoreSlim(1, 1);

        public LocalOutfitRepository(ISessionTokenStore tokenStore, IJwtClaimsReader claimsReader, ILogger logger)
        {
            _tokenStore = tokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
            // Fixed at construction; each account's folder is nested under this one by
            // ResolveAccountRoot.
            _root = Path.Combine(UnityEngine.Application.persistentDataPath, "Outfits");
        }

        /// <summary>
        /// Always creates a new record under a fresh GUID and returns that id. Any id and url on
        /// the input are ignored, and created_date is set to now.
        /// </summary>
        public async Task<Result<string>> SaveOutfitsAsync(EquippableGroupDto outfit)
        {
            if (outfit == null)
            {
                return Result<string>.Fail("outfit is required.");
            }

            // Resolved before the gate is taken, so a caller who is not signed in fails at once
            // instead of queueing.
            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<string>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                var id = Guid.NewGuid().ToString();
                var record = new EquippableGroupDto
                {
                    name = outfit.name,
                    type = outfit.type,
                    id = id,
                    url = null,
                    created_date = DateTime.UtcNow,
                    saved_auras = outfit.saved_auras
                };

                // The folder comes from the record's content through CategoryOf, not from where
                // any earlier copy was stored.
                await WriteRecordAsync(root.Value, CategoryOf(record), record);
                return Result<string>.Ok(id);
            }
            catch (Exception ex)
            {
                return Result<string>.Fail($"Failed to save outfit locally: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Rewrites an outfit under a given id and keeps the original created_date. If no copy
        /// exists, it creates one under that id with the current time.
        /// </summary>
        public async Task<Result<bool>> UpdateOutfitsAsync(string outfitId, EquippableGroupDto outfit)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            if (outfit == null)
            {
                return Result<bool>.Fail("outfit is required.");
            }

            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<bool>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                var existingPaths = FindRecordPaths(root.Value, outfitId);
                // Stays at now when no copy exists or when the first copy fails to parse, since
                // ReadRecordAsync answers null for bad JSON.
                DateTime created = DateTime.UtcNow;
                if (existingPaths.Count > 0)
                {
                    var existing = await ReadRecordAsync(existingPaths[0]);
                    if (existing != null)
                    {
                        created = existing.created_date;
                    }
                }
                else
                {
                    _logger.LogWarning($"[LocalOutfits] No local outfit '{outfitId}' to update — creating it under that id.");
                }

                var record = new EquippableGroupDto
                {
                    name = outfit.name,
                    type = outfit.type,
                    id = outfitId,
                    url = null,
                    created_date = created,
                    saved_auras = outfit.saved_auras
                };

                // The new copy is written before any old one is removed, so a failed write throws
                // into the catch below and leaves the previous copy in place.
                string writtenPath = await WriteRecordAsync(root.Value, CategoryOf(record), record);

                // Example: an outfit saved under category A is edited so its content now reads as
                // B. B/id.json is written, and A/id.json is found here and deleted, leaving one
                // copy.
                foreach (var stale in existingPaths)
                {
                    // Compared as case-insensitive full paths, so the file just written is never
                    // deleted when it is also one of the old copies.
                    if (!PathsEqual(stale, writtenPath))
                    {
                        TryDeleteFile(stale);
                    }
                }

                return Result<bool>.Ok(true);
            }
            catch (Exception ex)
            {
                return Result<bool>.Fail($"Failed to update outfit locally: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <inheritdoc/>
        public async Task<Result<bool>> UploadThumbnailAsync(string outfitId, byte[] pngBytes)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            if (pngBytes == null || pngBytes.Length == 0)
            {
                return Result<bool>.Fail("pngBytes is empty.");
            }

            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<bool>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                // Only a saved outfit has a record to attach the thumbnail to; an
                // unsaved render has nothing to file it under, and writing one would
                // leave a picture with no outfit behind it.
                if (FindRecordPaths(root.Value, outfitId).Count == 0)
                {
                    return Result<bool>.Fail($"No local outfit '{outfitId}' to attach a thumbnail to.");
                }

                // Overwrites any picture already stored for this id.
                await WriteThumbnailAsync(root.Value, outfitId, pngBytes);
                return Result<bool>.Ok(true);
            }
            catch (Exception ex)
            {
                return Result<bool>.Fail($"Failed to save thumbnail locally: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync()
        {
            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<IReadOnlyList<EquippableGroupDto>>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                // Task.Run moves the folder scan and file reads off the calling thread; the gate
                // stays held until the whole list has been built.
                var outfits = await Task.Run(() => ReadLibraryAsync(root.Value));
                return Result<IReadOnlyList<EquippableGroupDto>>.Ok(outfits);
            }
            catch (Exception ex)
            {
                return Result<IReadOnlyList<EquippableGroupDto>>.Fail($"Failed to read local outfits: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<Result<bool>> DeleteAsync(string outfitId)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("outfitId is required.");
            }

            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<bool>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                // Every category folder is cleared of this id, and so is its thumbnail. An id with
                // nothing on disk still answers Ok(true), and deletions that fail are only logged,
                // through TryDeleteFile.
                foreach (var path in FindRecordPaths(root.Value, outfitId))
                {
                    TryDeleteFile(path);
                }

                TryDeleteFile(ThumbnailPath(root.Value, outfitId));
                return Result<bool>.Ok(true);
            }
            catch (Exception ex)
            {
                return Result<bool>.Fail($"Failed to delete local outfit: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        // ---------------------------------------------------------------- import

        public async Task<Result<bool>> IsImportedAsync()
        {
            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<bool>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                // A missing, null or unparseable meta file reads as a fresh StoreMeta, so this
                // answers false and the import will run.
                var meta = await ReadMetaAsync(root.Value);
                return Result<bool>.Ok(meta.serverImportComplete);
            }
            catch (Exception ex)
            {
                return Result<bool>.Fail($"Failed to read the local outfit store: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Copies server outfits into the store once per account and returns how many records were
        /// written. Once the flag is set, it answers 0 without touching anything.
        /// </summary>
        public async Task<Result<int>> ImportAsync(IReadOnlyList<ImportedOutfitDto> outfits)
        {
            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<int>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                var meta = await ReadMetaAsync(root.Value);
                if (meta.serverImportComplete)
                {
                    return Result<int>.Ok(0);
                }

                int written = 0;
                // A null list is treated as empty and still marks the import complete. Null
                // entries and entries without an id are skipped.
                foreach (var imported in outfits ?? Array.Empty<ImportedOutfitDto>())
                {
                    var outfit = imported?.outfit;
                    if (outfit == null || string.IsNullOrEmpty(outfit.id))
                    {
                        continue;
                    }

                    // A record already on disk under this id wins. Between the listing
                    // and the records arriving, the player may have edited one; that
                    // edit is the newer truth and must not be clobbered.
                    if (FindRecordPaths(root.Value, outfit.id).Count > 0)
                    {
                        continue;
                    }

                    // Unlike SaveOutfitsAsync, this keeps the server's id and created_date, so the
                    // outfit keeps its identity and its place in the oldest-first list.
                    var record = new EquippableGroupDto
                    {
                        name = outfit.name,
                        type = outfit.type,
                        id = outfit.id,
                        url = null,
                        created_date = outfit.created_date,
                        saved_auras = outfit.saved_auras
                    };

                    await WriteRecordAsync(root.Value, CategoryOf(record), record);

                    // A thumbnail is written only for a record written in this pass; an outfit
                    // skipped above keeps whatever picture it already has.
                    if (imported.thumbnailPng != null && imported.thumbnailPng.Length > 0)
                    {
                        await WriteThumbnailAsync(root.Value, outfit.id, imported.thumbnailPng);
                    }

                    written++;
                }

                // Marked only once every record has landed — see it being read above.
                meta.serverImportComplete = true;
                // If an exception stops the loop first, the flag is never saved and the next call
                // retries. Records written on the first try are then skipped by the existence
                // check, so none are duplicated.
                await WriteMetaAsync(root.Value, meta);
                return Result<int>.Ok(written);
            }
            catch (Exception ex)
            {
                return Result<int>.Fail($"Failed to import server outfits: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        // ------------------------------------------------------ starter outfits

        public async Task<Result<int>> AddStartersAsync(IStarterOutfitSource starters)
        {
            if (starters == null)
            {
                return Result<int>.Fail("starters is required.");
            }

            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<int>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                // Runs on the thread pool while the gate is held, as ListAsync does, since it may
                // touch many files.
                return await Task.Run(() => WriteStartersAsync(root.Value, starters));
            }
            catch (Exception ex)
            {
                return Result<int>.Fail($"Failed to add the starter outfits: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Adds the shipped starters the account has not yet been given — each one once,
        /// ever. New entries in the shipped list therefore reach existing accounts too,
        /// and pruning one here does not bring it back.
        /// </summary>
        private async Task<Result<int>> WriteStartersAsync(string accountRoot, IStarterOutfitSource starters)
        {
            // Any failure to list the shipped starters is passed through unchanged, and nothing is
            // written.
            var shipped = await starters.ListAsync();
            if (!shipped.IsSuccess)
            {
                return Result<int>.Fail(shipped.Error);
            }

            var given = await ReadGivenStartersAsync(accountRoot, shipped.Value);
            // Remembered even when nothing is added: offering a starter the account has
            // deliberately pruned back is exactly what this list is here to prevent.
            int recorded = given.Count;
            // Counts only record files created in this call. The count of ids newly remembered,
            // compared with recorded, decides whether the list is saved.
            int added = 0;

            try
            {
                foreach (var starter in shipped.Value)
                {
                    if (starter == null || string.IsNullOrEmpty(starter.id))
                    {
                        continue;
                    }

                    // Example: shipped [a, b], given {a}, a deleted by the player and b not on
                    // disk. a is skipped because it was given, b is written, and the call answers
                    // 1 with given now {a, b}.
                    bool saved = FindRecordPaths(accountRoot, starter.id).Count > 0;
                    if (!saved && !given.Contains(starter.id))
                    {
                        await WriteRecordAsync(accountRoot, CategoryOf(starter), starter);
                        saved = true;
                        added++;
                    }

                    // Recorded before the thumbnail: whatever happens to it from here
                    // on is not an outcome worth retrying.
                    given.Add(starter.id);

                    // A thumbnail is fetched for any starter whose record exists, whether written
                    // now or earlier, as long as no picture is on disk yet. So a thumbnail that
                    // failed earlier is tried again on a later call.
                    if (saved && !File.Exists(ThumbnailPath(accountRoot, starter.id)))
                    {
                        var png = await starters.ReadThumbnailAsync(starter.id);
                        if (png != null && png.Length > 0)
                        {
                            await WriteThumbnailAsync(accountRoot, starter.id, png);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the loop throws, so starters already written are remembered and
                // not offered again; the exception still reaches AddStartersAsync's catch.
                if (given.Count > recorded)
                {
                    Directory.CreateDirectory(accountRoot);
                    // Saved as a JSON array of ids, the same shape ReadGivenStartersAsync reads
                    // back into a HashSet.
                    await WriteAtomicallyAsync(Path.Combine(accountRoot, StartersFileName), JsonConvert.SerializeObject(given, Formatting.Indented));
                }
            }

            return Result<int>.Ok(added);
        }

        /// <summary>
        /// The starters this account has already been given. A missing file counts as
        /// none. An unreadable one counts every shipped starter as given already, so
        /// starters the account has pruned are not put back.
        /// </summary>
        private async Task<HashSet<string>> ReadGivenStartersAsync(string accountRoot, IReadOnlyList<EquippableGroupDto> shipped)
        {
            string path = Path.Combine(accountRoot, StartersFileName);
            if (!File.Exists(path))
            {
                return new HashSet<string>();
            }

            HashSet<string> given = null;
            try
            {
                // Only JSON errors are caught here; an IO error reading the file goes up to
                // AddStartersAsync, which answers a failure.
                string json = await File.ReadAllTextAsync(path);
                given = JsonConvert.DeserializeObject<HashSet<string>>(json);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning($"[LocalOutfits] Unreadable list of starter outfits '{path}': {ex.Message}");
            }

            // Deserialises to null for a file holding `null` — not a list to trust
            // either. The shipped ids are what it becomes then.
            if (given != null)
            {
                return given;
            }

            // Because this fallback already holds every shipped id, nothing new is added,
            // given.Count never grows past recorded, and the unreadable file is left as it is.
            given = new HashSet<string>();
            foreach (var starter in shipped)
            {
                if (!string.IsNullOrEmpty(starter?.id))
                {
                    given.Add(starter.id);
                }
            }
            return given;
        }

        // -------------------------------------------------------------- archive

        public async Task<Result<byte[]>> ExportAsync(string outfitId)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<byte[]>.Fail("outfitId is required.");
            }

            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<byte[]>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                // When several category folders hold a copy, the first one in SlotAspect
                // declaration order is exported.
                var paths = FindRecordPaths(root.Value, outfitId);
                if (paths.Count == 0)
                {
                    return Result<byte[]>.Fail($"No local outfit '{outfitId}' to export.");
                }

                string json = await File.ReadAllTextAsync(paths[0]);

                // Parsed on its own, not because the string is needed, but because a
                // file that does not parse must not be packed: the person on the other
                // end would open nothing, with no way of knowing why.
                EquippableGroupDto record;
                try
                {
                    record = JsonConvert.DeserializeObject<EquippableGroupDto>(json);
                }
                catch (JsonException ex)
                {
                    return Result<byte[]>.Fail($"Outfit '{outfitId}' is unreadable and cannot be exported: {ex.Message}");
                }

                if (record == null)
                {
                    return Result<byte[]>.Fail($"Outfit '{outfitId}' is empty and cannot be exported.");
                }

                // Read straight off disk rather than through ListAsync, which answers
                // with a file:// url for whatever picture exists, not the bytes behind it.
                string thumbnailPath = ThumbnailPath(root.Value, outfitId);
                var thumbnail = File.Exists(thumbnailPath) ? await File.ReadAllBytesAsync(thumbnailPath) : null;

                // The manifest's category is worked out again from the record's content, so it can
                // differ from the folder the file was read from.
                var manifest = new OutfitArchiveManifestDto
                {
                    formatVersion = ArchiveFormatVersion,
                    outfitId = record.id,
                    name = record.name,
                    category = CategoryOf(record).ToString(),
                    hasThumbnail = thumbnail != null,
                    exportedAtUtc = DateTime.UtcNow,
                    appVersion = UnityEngine.Application.version,
                };

                // The JSON text is packed exactly as read from disk; the parsed record only serves
                // the checks above and the manifest fields.
                return Result<byte[]>.Ok(await BuildArchiveAsync(manifest, json, thumbnail));
            }
            catch (Exception ex)
            {
                return Result<byte[]>.Fail($"Failed to export outfit: {ex.Message}");
            }
            finally
            {
                _gate.Release();
            }
        }

        private static async Task<byte[]> BuildArchiveAsync(OutfitArchiveManifestDto manifest, string recordJson, byte[] thumbnail)
        {
            using (var buffer = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive, which finishes the zip, leaves
                // the MemoryStream open for ToArray below.
                var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true);
                try
                {
                    string manifestJson = JsonConvert.SerializeObject(manifest, Formatting.Indented);
                    // The entries are written as manifest, record, then thumbnail. ReadArchive
                    // looks each one up by name, so it does not depend on this order.
                    await WriteEntryAsync(archive, ArchiveManifestEntry, Encoding.UTF8.GetBytes(manifestJson), CompressionLevel.Optimal);
                    await WriteEntryAsync(archive, ArchiveRecordEntry, Encoding.UTF8.GetBytes(recordJson), CompressionLevel.Optimal);

                    // Already compressed; storing it again only re-runs deflate over it.
                    if (thumbnail != null)
                    {
                        await WriteEntryAsync(archive, ArchiveThumbnailEntry, thumbnail, CompressionLevel.NoCompression);
                    }
                }
                finally
                {
                    // Dispose writes the central directory. Until it runs the buffer
                    // holds nothing the reading side can open.
                    archive.Dispose();
                }

                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Adds one entry and closes its stream before returning. ZipArchive in Create mode allows
        /// only one open entry at a time, so the next CreateEntry needs this one closed.
        /// </summary>
        private static async Task WriteEntryAsync(ZipArchive archive, string entryName, byte[] contents, CompressionLevel level)
        {
            var entry = archive.CreateEntry(entryName, level);
            using (var stream = entry.Open())
            {
                await stream.WriteAsync(contents, 0, contents.Length);
            }
        }

        /// <summary>
        /// Only reads and checks a chosen file. It neither resolves an account nor takes the gate,
        /// because it writes nothing; the outfit comes back to the caller inside an
        /// OutfitArchiveDto.
        /// </summary>
        public async Task<Result<OutfitArchiveDto>> ReadArchiveFileAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Result<OutfitArchiveDto>.Fail("No file was chosen.");
            }

            byte[] bytes;
            try
            {
                if (!File.Exists(path))
                {
                    return Result<OutfitArchiveDto>.Fail("That file no longer exists.");
                }

                bytes = await File.ReadAllBytesAsync(path);
            }
            catch (Exception ex)
            {
                return Result<OutfitArchiveDto>.Fail($"That file could not be read: {ex.Message}");
            }

            // Only the bare file name goes on, and it is used in messages alone.
            return ReadArchive(bytes, Path.GetFileName(path));
        }

        private Result<OutfitArchiveDto> ReadArchive(byte[] bytes, string fileName)
        {
            // Shared by every rejection that means the bytes were never an outfit archive, as
            // opposed to one that is damaged or too new.
            string notAnOutfit = $"'{fileName}' is not a Garvolin outfit file.";

            // Any file shorter than the signature is reported as empty, including a file of a byte
            // or two.
            if (bytes == null || bytes.Length < ZipSignature.Length)
            {
                return Result<OutfitArchiveDto>.Fail($"'{fileName}' is empty.");
            }

            for (int i = 0; i < ZipSignature.Length; i++)
            {
                if (bytes[i] != ZipSignature[i])
                {
                    return Result<OutfitArchiveDto>.Fail(notAnOutfit);
                }
            }

            try
            {
                using (var buffer = new MemoryStream(bytes, false))
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Read))
                {
                    var manifestEntry = archive.GetEntry(ArchiveManifestEntry);
                    if (manifestEntry == null)
                    {
                        return Result<OutfitArchiveDto>.Fail(notAnOutfit);
                    }

                    var manifest = ReadJsonEntry<OutfitArchiveManifestDto>(manifestEntry);
                    if (manifest == null)
                    {
                        return Result<OutfitArchiveDto>.Fail($"'{fileName}' has a damaged header and cannot be imported.");
                    }

                    // A manifest without the field deserialises with its default of zero and lands
                    // here.
                    if (manifest.formatVersion <= 0)
                    {
                        return Result<OutfitArchiveDto>.Fail(notAnOutfit);
                    }

                    // Example: a manifest with format 3 is refused with an update prompt while
                    // ArchiveFormatVersion is 2; formats 1 and 2 go on.
                    if (manifest.formatVersion > ArchiveFormatVersion)
                    {
                        return Result<OutfitArchiveDto>.Fail(
                            $"'{fileName}' was exported by a newer version of ZenneLor (format {manifest.formatVersion}). Update to import it.");
                    }

                    var recordEntry = archive.GetEntry(ArchiveRecordEntry);
                    if (recordEntry == null)
                    {
                        return Result<OutfitArchiveDto>.Fail($"'{fileName}' is missing its outfit and cannot be imported.");
                    }

                    var record = ReadJsonEntry<EquippableGroupDto>(recordEntry);
                    // An id is required, because every store path is built from it through
                    // SanitiseFileName.
                    if (record == null || string.IsNullOrEmpty(record.id))
                    {
                        return Result<OutfitArchiveDto>.Fail($"'{fileName}' holds a damaged outfit and cannot be imported.");
                    }

                    var thumbnailEntry = archive.GetEntry(ArchiveThumbnailEntry);
                    // The thumbnail is optional and is looked up by name alone; the manifest's
                    // hasThumbnail flag is not consulted.
                    byte[] thumbnail = thumbnailEntry != null ? ReadEntryBytes(thumbnailEntry) : null;

                    _logger.Log($"[LocalOutfits] Read archive '{fileName}': '{manifest.name}' ({manifest.category}), format {manifest.formatVersion}, exported {manifest.exportedAtUtc:u} by {manifest.appVersion}.");

                    return Result<OutfitArchiveDto>.Ok(new OutfitArchiveDto
                    {
                        manifest = manifest,
                        outfit = record,
                        thumbnailPng = thumbnail,
                    });
                }
            }
            catch (InvalidDataException)
            {
                return Result<OutfitArchiveDto>.Fail($"'{fileName}' is corrupted and cannot be read.");
            }
            catch (Exception ex)
            {
                return Result<OutfitArchiveDto>.Fail($"'{fileName}' could not be imported: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens and parses one entry. Only JSON errors are turned into null; any other exception
        /// goes up to ReadArchive's general catch.
        /// </summary>
        private T ReadJsonEntry<T>(ZipArchiveEntry entry) where T : class
        {
            try
            {
                using (var stream = entry.Open())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // DeserializeObject answers null for a file that holds `null`, as
                    // against throwing — which is why callers check, not catch.
                    return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
            }
            catch (JsonException ex)
            {
                _logger.LogWarning($"[LocalOutfits] Archive entry '{entry.FullName}' is unreadable: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Copies the whole decompressed entry into memory and returns it.
        /// </summary>
        private static byte[] ReadEntryBytes(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        // --------------------------------------------------------------- paths

        /// <summary>
        /// The per-account folder. Outfits must not leak from one login into the next
        /// signing in on the same device, so the account is the top-level partition.
        /// </summary>
        private Result<string> ResolveAccountRoot()
        {
            // The token is read on every call, so signing out or switching accounts takes effect
            // at the next operation without rebuilding this object.
            string accessToken = _tokenStore.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                return Result<string>.Fail("Not signed in — outfits are stored per account.");
            }

            string subject = _claimsReader.ReadSubject(accessToken);
            if (string.IsNullOrEmpty(subject))
            {
                return Result<string>.Fail("Access token carries no 'sub' claim; cannot tell whose outfits these are.");
            }

            // The subject is sanitised into a folder name; for example "user:42" becomes
            // "user_42".
            return Result<string>.Ok(Path.Combine(_root, SanitiseFileName(subject)));
        }

        /// <summary>
        /// The one place the category for a record's folder is decided, so saving, finding and
        /// listing all agree on where a record belongs.
        /// </summary>
        private static SlotAspect CategoryOf(EquippableGroupDto outfit)
        {
            return OutfitContentReader.SavedCategory(outfit);
        }

        /// <summary>
        /// Every category folder is scanned, not just the one the outfit reports: an
        /// outfit whose category changed would otherwise leave a stale copy behind
        /// under its old folder.
        /// </summary>
        private static List<string> FindRecordPaths(string accountRoot, string outfitId)
        {
            // Capacity 1 because one copy is expected. Paths come back in SlotAspect declaration
            // order, which decides which copy callers take as [0].
            var paths = new List<string>(1);
            string fileName = SanitiseFileName(outfitId) + RecordExtension;

            foreach (SlotAspect aspect in Enum.GetValues(typeof(SlotAspect)))
            {
                string candidate = Path.Combine(accountRoot, aspect.ToString(), fileName);
                if (File.Exists(candidate))
                {
                    paths.Add(candidate);
                }
            }

            return paths;
        }

        /// <summary>
        /// Writes one record as indented JSON into its category folder, creating the folder if
        /// needed. It returns the full path so UpdateOutfitsAsync can tell the new copy from old
        /// ones.
        /// </summary>
        private static async Task<string> WriteRecordAsync(string accountRoot, SlotAspect category, EquippableGroupDto record)
        {
            var folder = Path.Combine(accountRoot, category.ToString());
            Directory.CreateDirectory(folder);

            string path = Path.Combine(folder, SanitiseFileName(record.id) + RecordExtension);
            await WriteAtomicallyAsync(path, JsonConvert.SerializeObject(record, Formatting.Indented));
            return path;
        }

        private async Task<List<EquippableGroupDto>> ReadLibraryAsync(string accountRoot)
        {
            // Keyed by record id, so one outfit stored in two category folders is listed once.
            var byId = new Dictionary<string, EquippableGroupDto>();

            foreach (SlotAspect aspect in Enum.GetValues(typeof(SlotAspect)))
            {
                var folder = Path.Combine(accountRoot, aspect.ToString());
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                foreach (var path in Directory.GetFiles(folder, "*.json"))
                {
                    var record = await ReadRecordAsync(path);
                    // Files that fail to parse, or that parse without an id, are skipped rather
                    // than failing the whole list.
                    if (record == null || string.IsNullOrEmpty(record.id))
                    {
                        continue;
                    }

                    // Two copies of one id can only ever be a record that changed its
                    // category; the one whose folder reads back as its own category is
                    // the one that was decoded from its content, so it wins.
                    if (!byId.ContainsKey(record.id) || CategoryOf(record) == aspect)
                    {
                        byId[record.id] = WithThumbnailUrl(record, accountRoot);
                    }
                }
            }

            var ordered = new List<EquippableGroupDto>(byId.Values);
            // Listed oldest created_date first, with no tie-break for records created at the same
            // moment.
            ordered.Sort((left, right) => left.created_date.CompareTo(right.created_date));
            return ordered;
        }

        /// <summary>
        /// Only JSON errors are turned into null. IO errors reach the calling operation's catch, so
        /// one unreadable file can fail ListAsync as a whole.
        /// </summary>
        private async Task<EquippableGroupDto> ReadRecordAsync(string path)
        {
            try
            {
                var json = await File.ReadAllTextAsync(path);
                return JsonConvert.DeserializeObject<EquippableGroupDto>(json);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning($"[LocalOutfits] Skipping unreadable outfit '{path}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns a copy with url set, rather than changing the record passed in; a record with no
        /// picture on disk is returned as it came.
        /// </summary>
        private static EquippableGroupDto WithThumbnailUrl(EquippableGroupDto record, string accountRoot)
        {
            var thumbnailPath = ThumbnailPath(accountRoot, record.id);
            if (!File.Exists(thumbnailPath))
            {
                return record;
            }

            return new EquippableGroupDto
            {
                name = record.name,
                type = record.type,
                id = record.id,
                url = new Uri(thumbnailPath).AbsoluteUri,
                created_date = record.created_date,
                saved_auras = record.saved_auras
            };
        }

        private static string ThumbnailPath(string accountRoot, string outfitId)
        {
            // Thumbnails are keyed by id alone, outside the category folders, so an outfit that
            // changes category keeps its picture.
            return Path.Combine(accountRoot, ThumbnailsDirName, SanitiseFileName(outfitId) + ".png");
        }

        private static async Task WriteThumbnailAsync(string accountRoot, string outfitId, byte[] pngBytes)
        {
            Directory.CreateDirectory(Path.Combine(accountRoot, ThumbnailsDirName));
            await File.WriteAllBytesAsync(ThumbnailPath(accountRoot, outfitId), pngBytes);
        }

        // ----------------------------------------------------------- store meta

        private async Task<StoreMeta> ReadMetaAsync(string accountRoot)
        {
            var path = Path.Combine(accountRoot, MetaFileName);
            if (!File.Exists(path))
            {
                // A missing file means a fresh store: import not yet done.
                return new StoreMeta();
            }

            try
            {
                var json = await File.ReadAllTextAsync(path);
                // A file holding null deserialises to null and is treated like a missing one.
                return JsonConvert.DeserializeObject<StoreMeta>(json) ?? new StoreMeta();
            }
            catch (JsonException ex)
            {
                _logger.LogWarning($"[LocalOutfits] Unreadable store file '{path}': {ex.Message}");
                return new StoreMeta();
            }
        }

        private static async Task WriteMetaAsync(string accountRoot, StoreMeta meta)
        {
            Directory.CreateDirectory(accountRoot);
            await WriteAtomicallyAsync(
                Path.Combine(accountRoot, MetaFileName),
                JsonConvert.SerializeObject(meta, Formatting.Indented));
        }

        /// <summary>
        /// Serialised with these property names as they stand, so renaming one makes existing meta
        /// files read back with defaults.
        /// </summary>
        private sealed class StoreMeta
        {
            public bool serverImportComplete { get; set; }
            public int version { get; set; } = MetaVersion;
        }

        // -------------------------------------------------------------- writing

        /// <summary>
        /// Writes a side file and then replaces the original. A crash mid-write can
        /// only leave the <c>.tmp</c> behind, never a truncated original.
        /// </summary>
        private static async Task WriteAtomicallyAsync(string path, string contents)
        {
            // The temp file sits beside the target, so the replace or move stays within one
            // folder; a leftover .tmp from an earlier crash is overwritten here.
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, contents);

            if (File.Exists(path))
            {
                // File.Replace needs the destination to exist, hence the Move branch for a first
                // write. A null backup name keeps no copy of the old file.
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// Deletes a file if present and logs instead of throwing, so a failed delete never turns a
        /// finished operation into a failure.
        /// </summary>
        private void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[LocalOutfits] Could not delete '{path}': {ex.Message}");
            }
        }

        private static bool PathsEqual(string left, string right)
        {
            // Both sides are resolved to full paths first, so relative and absolute forms of one
            // path compare equal.
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every character outside ASCII letters, digits, '-' and '_' becomes '_', and the length
        /// is kept; for example "a.b/c" becomes "a_b_c". GUID ids pass through unchanged.
        /// </summary>
        private static string SanitiseFileName(string value)
        {
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                bool safe = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
                if (!safe)
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }
    }
}
