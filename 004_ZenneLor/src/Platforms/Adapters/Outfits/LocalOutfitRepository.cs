/*
 * Keeps a signed-in account's outfits on the device and packs single outfits into zip archives
 * that can be read back. Each outfit is one JSON record in the folder named after its saved
 * category, and may have a PNG thumbnail beside the records. Every store operation except reading
 * an archive file first resolves the account folder from the current access token's subject. It
 * then holds the single-slot semaphore for all of its file work, so reads, writes and the import
 * bookkeeping never interleave within one instance. Update, delete, thumbnail upload and export
 * look up an id across every category folder, and listing scans them all, drops duplicate ids and
 * sorts by creation time. The one-time server import is guarded by a flag in the store's
 * bookkeeping file, which a missing or unreadable file reads as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Outfits;
using Newtonsoft.Json;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Outfits
{
    /// <summary>
    /// On-device outfit store and the export/import format behind
    /// <see cref="IOutfitArchiver"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Layout, per signed-in account (the JWT <c>sub</c> claim):
    /// </para>
    /// <list type="bullet">
    /// <item><description>
    /// <c>{persistentDataPath}/Outfits/{sub}/{Category}/{id}.json</c> — one record per
    /// outfit, so saving, editing or deleting one never rewrites the rest.
    /// </description></item>
    /// <item><description>
    /// <c>{persistentDataPath}/Outfits/{sub}/Thumbnails/{id}.png</c>.
    /// </description></item>
    /// <item><description>
    /// <c>{persistentDataPath}/Outfits/{sub}/_store.json</c> — store bookkeeping:
    /// whether the server import has already run.
    /// </description></item>
    /// </list>
    /// <para>
    /// Every write lands in a <c>.tmp</c> sibling first and is moved into place with a
    /// single <c>File.Replace</c>/<c>File.Move</c> on the same volume, so a crash or
    /// power loss mid-write can leave a stale <c>.tmp</c> behind but never a truncated
    /// <c>.json</c>.
    /// </para>
    /// <para>
    /// The ids handed back by a save are freshly-minted, locally-owned GUIDs, never
    /// server ids, and the store is keyed by them.
    /// </para>
    /// <para>
    /// A record stays <see cref="EquippableGroupDto"/> — with the original's
    /// <c>created_date</c> and <c>saved_auras</c>.
    /// </para>
    /// </remarks>
    public sealed class LocalOutfitRepository : IOutfitRepository, ILocalOutfitStore, IOutfitArchiver
    {
        /// <summary>
        /// Written into the version property of every new StoreMeta; nothing in this class compares
        /// it when the file is read back.
        /// </summary>
        private const int MetaVersion = 1;
        private const string MetaFileName = "_store.json";
        private const string ThumbnailsDirName = "Thumbnails";
        private const string RecordExtension = ".json";

        /// <summary>Archives with a newer format than this are refused with a clear
        /// message instead of being misread.</summary>
        private const int ArchiveFormatVersion = 2;
        /// <summary>
        /// ReadArchive looks entries up by these exact names, so an archive whose entries use other
        /// names is refused as not an outfit file.
        /// </summary>
        private const string ArchiveManifestEntry = "manifest.json";
        private const string ArchiveRecordEntry = "outfit.json";
        private const string ArchiveThumbnailEntry = "thumbnail.png";

        private readonly ISessionTokenStore _tokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;
        /// <summary>
        /// Admits one caller at a time and is not reentrant: a method holding it must never call
        /// another gated method of this class, or it would wait forever. Each method validates
        /// arguments and resolves the account folder before waiting, so those failures return
        /// without touching it.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared parent of every account folder; ResolveAccountRoot appends the sanitised subject
        /// on each call.
        /// </summary>
        private readonly string _root;

        public LocalOutfitRepository(
            ISessionTokenStore tokenStore,
            IJwtClaimsReader claimsReader,
            ILogger logger)
        {
            // The constructor does no file I/O; folders are created lazily by the write helpers.
            _tokenStore = tokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
            _root = Path.Combine(Application.persistentDataPath, "Outfits");
        }

        /// <summary>
        /// Only name, type and saved_auras are taken from the input. The input's id and
        /// created_date are replaced by a new GUID and the current UTC time, and url is cleared
        /// because ListAsync adds a thumbnail url on read. Returns the new id, which callers need
        /// for thumbnail upload, update and delete.
        /// </summary>
        public async Task<Result<string>> SaveOutfitsAsync(EquippableGroupDto outfit)
        {
            if (outfit == null)
            {
                return Result<string>.Fail("outfit is required.");
            }
            var root = ResolveAccountRoot();
            if (!root.IsSuccess)
            {
                return Result<string>.Fail(root.Error);
            }

            await _gate.WaitAsync();
            try
            {
                // Minted here, not taken from the DTO.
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
                // The folder comes from the record's saved category, the same value ListAsync uses
                // to prefer one copy over another, so a new record is always found in its
                // preferred folder.
                await WriteRecordAsync(root.Value, CategoryOf(record), record);
                return Result<string>.Ok(id);
            }
            catch (Exception e)
            {
                // Any I/O or serialisation failure becomes a failed Result; nothing is thrown to
                // the caller.
                return Result<string>.Fail("Failed to save outfit locally: " + e.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Rewrites the record for an id, keeping its first created_date, then removes copies of
        /// that id left in other category folders. An id that has no record yet is written fresh
        /// with the current time as its creation date.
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
                // Keep the original `created_date`. An id that is not on disk is not
                // an error — it is promoted to a fresh record under that id, so a
                // caller routing purely by id still lands.
                var existingPaths = FindRecordPaths(root.Value, outfitId);
                var created = DateTime.UtcNow;
                if (existingPaths.Count > 0)
                {
                    // Only the first copy found, in enum order, supplies created_date. If it holds
                    // unreadable JSON, ReadRecordAsync returns null and the current time is used;
                    // other read errors throw and fail the whole update.
                    var existing = await ReadRecordAsync(existingPaths[0]);
                    if (existing != null)
                    {
                        created = existing.created_date;
                    }
                }
                else
                {
                    _logger.LogWarning("[LocalOutfits] No local outfit '" + outfitId +
                                       "' to update — creating it under that id.");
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
                // The new file is written before any stale copy is deleted. A crash in between
                // leaves a duplicate that ListAsync tolerates, while deleting first could leave no
                // copy at all.
                var targetPath = await WriteRecordAsync(root.Value, CategoryOf(record), record);

                // Remove any stale copy from a previous category — otherwise an
                // outfit moved to another category would list twice, once under
                // each folder.
                foreach (var path in existingPaths)
                {
                    // Comparing full paths without regard to case keeps the file just written from
                    // being deleted when the same category is found again. Only copies in other
                    // folders are removed.
                    if (!PathsEqual(path, targetPath))
                    {
                        TryDeleteFile(path);
                    }
                }
                return Result<bool>.Ok(true);
            }
            catch (Exception e)
            {
                return Result<bool>.Fail("Failed to update outfit locally: " + e.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// The record must already exist in some category folder. The bytes are written as given,
        /// without any PNG check, and replace any earlier thumbnail for that id.
        /// </summary>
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
                if (FindRecordPaths(root.Value, outfitId).Count == 0)
                {
                    return Result<bool>.Fail("No local outfit '" + outfitId + "' to attach a thumbnail to.");
                }
                await WriteThumbnailAsync(root.Value, outfitId, pngBytes);
                return Result<bool>.Ok(true);
            }
            catch (Exception e)
            {
                return Result<bool>.Fail("Failed to save thumbnail locally: " + e.Message);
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
                // Guid-keyed so a record that somehow exists under more than one
                // category folder (a crashed update can leave such a pair behind)
                // is listed exactly once. The first copy found wins, except a copy
                // in the folder of its recorded category always beats a stale copy
                // elsewhere.
                var byId = new Dictionary<string, EquippableGroupDto>();
                // Folders are scanned in Enum.GetValues order, which decides which copy counts as
                // found first.
                foreach (SlotAspect category in Enum.GetValues(typeof(SlotAspect)))
                {
                    var folder = Path.Combine(root.Value, category.ToString());
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }
                    foreach (var path in Directory.GetFiles(folder, "*" + RecordExtension))
                    {
                        var record = await ReadRecordAsync(path);
                        if (record == null || string.IsNullOrEmpty(record.id))
                        {
                            continue;
                        }
                        // Example: id X exists in folder A and in folder B, and its saved category
                        // is B. If A is scanned first, its copy is stored and then replaced by B's
                        // copy. If B is scanned first, its copy is stored and A's is skipped
                        // because the id is taken and A is not its category.
                        if (!byId.ContainsKey(record.id) || CategoryOf(record) == category)
                        {
                            // The thumbnail url is attached only to the copy returned here and is
                            // never written back to disk.
                            byId[record.id] = WithThumbnailUrl(record, root.Value);
                        }
                    }
                }

                // Oldest first.
                var ordered = new List<EquippableGroupDto>(byId.Values);
                // List.Sort is not stable, so records with equal created_date may come back in
                // either order from one call to the next.
                ordered.Sort((left, right) =>
                    DateTime.Compare(left.created_date, right.created_date));
                return Result<IReadOnlyList<EquippableGroupDto>>.Ok(ordered);
            }
            catch (Exception e)
            {
                return Result<IReadOnlyList<EquippableGroupDto>>.Fail(
                    "Failed to read local outfits: " + e.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Returns success even when the id has no record or thumbnail. A file that cannot be
        /// deleted is only logged, so success does not prove the files are gone.
        /// </summary>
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
                foreach (var path in FindRecordPaths(root.Value, outfitId))
                {
                    TryDeleteFile(path);
                }
                TryDeleteFile(ThumbnailPath(root.Value, outfitId));
                return Result<bool>.Ok(true);
            }
            catch (Exception e)
            {
                return Result<bool>.Fail("Failed to delete local outfit: " + e.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// A missing, empty or unreadable bookkeeping file all read as not yet imported.
        /// </summary>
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
                var meta = await ReadMetaAsync(root.Value);
                return Result<bool>.Ok(meta.serverImportComplete);
            }
            catch (Exception e)
            {
                return Result<bool>.Fail("Failed to read the local outfit store: " + e.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Seeds the store once per account. Each imported record keeps the id and created_date
        /// supplied with it, and url is cleared as in a save. Returns how many records were
        /// written, or 0 when the flag is already set.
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

                var written = 0;
                // A null list is treated as empty, so the flag is still set and an empty account
                // counts as imported.
                foreach (var imported in outfits ?? Array.Empty<ImportedOutfitDto>())
                {
                    var outfit = imported?.outfit;
                    if (outfit == null || string.IsNullOrEmpty(outfit.id))
                    {
                        continue;
                    }

                    // Never overwrite a record the store already holds under this
                    // id — a local save made since the last attempt is newer than
                    // anything the server returned.
                    if (FindRecordPaths(root.Value, outfit.id).Count > 0)
                    {
                        continue;
                    }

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
                    if (imported.thumbnailPng != null && imported.thumbnailPng.Length > 0)
                    {
                        await WriteThumbnailAsync(root.Value, outfit.id, imported.thumbnailPng);
                    }
                    // Counts records, not thumbnails. Example: three entries, one null and one
                    // already stored, returns 1.
                    written++;
                }

                // Flagged regardless of how many records landed: an empty account
                // must not re-download on every launch.
                meta.serverImportComplete = true;
                // Reached only after the loop finishes. If any write throws, the catch returns a
                // failure with the flag still false, so the next call retries.
                await WriteMetaAsync(root.Value, meta);
                return Result<int>.Ok(written);
            }
            catch (Exception e)
            {
                return Result<int>.Fail("Failed to import server outfits: " + e.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Uses the first copy found for the id. The stored JSON text goes into the archive as-is;
        /// it is deserialised here only to check that it parses and to fill the manifest.
        /// </summary>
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
                var paths = FindRecordPaths(root.Value, outfitId);
                if (paths.Count == 0)
                {
                    return Result<byte[]>.Fail("No local outfit '" + outfitId + "' to export.");
                }

                // The outfit is packed exactly as stored.
                var json = await File.ReadAllTextAsync(paths[0]);
                EquippableGroupDto record;
                try
                {
                    record = JsonConvert.DeserializeObject<EquippableGroupDto>(json);
                }
                catch (JsonException e)
                {
                    return Result<byte[]>.Fail("Outfit '" + outfitId + "' is unreadable and cannot be exported: " +
                                               e.Message);
                }
                if (record == null)
                {
                    return Result<byte[]>.Fail("Outfit '" + outfitId + "' is empty and cannot be exported.");
                }

                var thumbnailPath = ThumbnailPath(root.Value, outfitId);
                var thumbnail = File.Exists(thumbnailPath)
                    ? await File.ReadAllBytesAsync(thumbnailPath)
                    : null;

                // The category comes from the record's saved category, not from the folder the
                // file was found in. Only the thumbnail's presence is recorded; its bytes go in a
                // separate entry.
                var manifest = new OutfitArchiveManifestDto
                {
                    formatVersion = ArchiveFormatVersion,
                    outfitId = record.id,
                    name = record.name,
                    category = CategoryOf(record).ToString(),
                    hasThumbnail = thumbnail != null,
                    exportedAtUtc = DateTime.UtcNow,
                    appVersion = Application.version
                };

                var archive = await BuildArchiveAsync(manifest, json, thumbnail);
                return Result<byte[]>.Ok(archive);
            }
            catch (Exception e)
            {
                return Result<byte[]>.Fail("Failed to export outfit: " + e.Message);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// leaveOpen keeps the MemoryStream alive after the ZipArchive is disposed. Disposing the
        /// archive is what finishes the zip structure in the buffer, so ToArray must run after the
        /// inner using block, or the bytes would form an incomplete archive.
        /// </summary>
        private static async Task<byte[]> BuildArchiveAsync(
            OutfitArchiveManifestDto manifest, string recordJson, byte[] thumbnail)
        {
            using (var buffer = new MemoryStream())
            {
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
                {
                    var manifestJson = JsonConvert.SerializeObject(manifest, Formatting.Indented);
                    // The manifest is written first, followed by the record and then the optional
                    // thumbnail.
                    await WriteEntryAsync(archive, ArchiveManifestEntry,
                        System.Text.Encoding.UTF8.GetBytes(manifestJson), CompressionLevel.Optimal);
                    await WriteEntryAsync(archive, ArchiveRecordEntry,
                        System.Text.Encoding.UTF8.GetBytes(recordJson), CompressionLevel.Optimal);
                    if (thumbnail != null)
                    {
                        // PNG is already compressed; storing it raw saves nothing.
                        await WriteEntryAsync(archive, ArchiveThumbnailEntry, thumbnail, CompressionLevel.NoCompression);
                    }
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Each entry stream is disposed before the method returns. ZipArchive in Create mode
        /// allows only one open entry at a time, so the next CreateEntry would fail otherwise.
        /// </summary>
        private static async Task WriteEntryAsync(
            ZipArchive archive, string entryName, byte[] contents, CompressionLevel level)
        {
            var entry = archive.CreateEntry(entryName, level);
            using (var stream = entry.Open())
            {
                await stream.WriteAsync(contents, 0, contents.Length);
            }
        }

        /// <summary>Reads an archive off the device without touching the store.</summary>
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
            catch (Exception e)
            {
                return Result<OutfitArchiveDto>.Fail("That file could not be read: " + e.Message);
            }

            return ReadArchive(bytes, Path.GetFileName(path));
        }

        /// <summary>
        /// Checks are made in order: length, leading signature bytes, manifest presence, manifest
        /// JSON, format version, record presence, and record JSON with a non-empty id. The first
        /// check that fails decides the message. The thumbnail is optional and the store is never
        /// written.
        /// </summary>
        private Result<OutfitArchiveDto> ReadArchive(byte[] bytes, string fileName)
        {
            var fileLabel = "'" + fileName + "'";
            var notAnOutfit = fileLabel + " is not a Garvolin outfit file.";

            // Fewer bytes than the signature, such as a 3-byte or empty file, is reported as empty
            // rather than as a wrong file type.
            if (bytes == null || bytes.Length < ZipSignature.Length)
            {
                return Result<OutfitArchiveDto>.Fail(fileLabel + " is empty.");
            }
            // A cheap check before zip parsing, so an ordinary non-zip file gets the not-an-outfit
            // message instead of the corrupted one.
            for (var i = 0; i < ZipSignature.Length; i++)
            {
                if (bytes[i] != ZipSignature[i])
                {
                    return Result<OutfitArchiveDto>.Fail(notAnOutfit);
                }
            }

            try
            {
                using (var buffer = new MemoryStream(bytes, writable: false))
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
                        return Result<OutfitArchiveDto>.Fail(fileLabel + " has a damaged header and cannot be imported.");
                    }
                    // A manifest without a positive format version is treated as some other zip,
                    // not as a damaged outfit file.
                    if (manifest.formatVersion <= 0)
                    {
                        return Result<OutfitArchiveDto>.Fail(notAnOutfit);
                    }
                    // With ArchiveFormatVersion at 2, archives of format 1 or 2 are accepted,
                    // while format 3 gets a message asking the user to update.
                    if (manifest.formatVersion > ArchiveFormatVersion)
                    {
                        return Result<OutfitArchiveDto>.Fail(string.Format(
                            "{0} was exported by a newer version of ZenneLor (format {1}). Update to import it.",
                            fileLabel, manifest.formatVersion));
                    }

                    var recordEntry = archive.GetEntry(ArchiveRecordEntry);
                    if (recordEntry == null)
                    {
                        return Result<OutfitArchiveDto>.Fail(fileLabel + " is missing its outfit and cannot be imported.");
                    }
                    var record = ReadJsonEntry<EquippableGroupDto>(recordEntry);
                    if (record == null || string.IsNullOrEmpty(record.id))
                    {
                        return Result<OutfitArchiveDto>.Fail(fileLabel + " holds a damaged outfit and cannot be imported.");
                    }

                    var thumbnailEntry = archive.GetEntry(ArchiveThumbnailEntry);
                    // Thumbnail bytes are passed on unchecked; an archive without that entry
                    // yields null.
                    var thumbnail = thumbnailEntry != null ? ReadEntryBytes(thumbnailEntry) : null;

                    _logger.Log(string.Format(
                        "[LocalOutfits] Read archive '{0}': '{1}' ({2}), format {3}, exported {4:u} by {5}.",
                        fileName, manifest.name, manifest.category, manifest.formatVersion,
                        manifest.exportedAtUtc, manifest.appVersion));

                    return Result<OutfitArchiveDto>.Ok(new OutfitArchiveDto
                    {
                        manifest = manifest,
                        outfit = record,
                        thumbnailPng = thumbnail
                    });
                }
            }
            catch (InvalidDataException)
            {
                return Result<OutfitArchiveDto>.Fail(fileLabel + " is corrupted and cannot be read.");
            }
            catch (Exception e)
            {
                return Result<OutfitArchiveDto>.Fail(fileLabel + " could not be imported: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null only for JSON errors, after logging them. Stream errors propagate to
        /// ReadArchive's handlers.
        /// </summary>
        private T ReadJsonEntry<T>(ZipArchiveEntry entry) where T : class
        {
            try
            {
                using (var stream = entry.Open())
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
            }
            catch (JsonException e)
            {
                _logger.LogWarning("[LocalOutfits] Archive entry '" + entry.FullName + "' is unreadable: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Decompresses the whole entry into memory and returns a copy of the buffer.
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

        /// <summary>
        /// Reads the token on every call, so signing in as another account switches folders without
        /// rebuilding this object. Example: subject "abc|123" maps to folder "abc_123" under the
        /// Outfits root.
        /// </summary>
        private Result<string> ResolveAccountRoot()
        {
            var accessToken = _tokenStore.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                return Result<string>.Fail("Not signed in — outfits are stored per account.");
            }
            var subject = _claimsReader.ReadSubject(accessToken);
            if (string.IsNullOrEmpty(subject))
            {
                return Result<string>.Fail("Access token carries no 'sub' claim; cannot tell whose outfits these are.");
            }
            return Result<string>.Ok(Path.Combine(_root, SanitiseFileName(subject)));
        }

        /// <summary>
        /// Used both to choose the folder on write and to pick the preferred copy in ListAsync, so
        /// the two always agree.
        /// </summary>
        private static SlotAspect CategoryOf(EquippableGroupDto outfit)
        {
            return OutfitContentReader.SavedCategory(outfit);
        }

        /// <summary>Every path a given id is saved at, across all category
        /// folders. Normally at most one; more than one means a crashed update left
        /// a stale copy behind, and <see cref="ListAsync"/> tolerates it.</summary>
        private static List<string> FindRecordPaths(string accountRoot, string outfitId)
        {
            // Capacity 1 because normally at most one copy exists.
            var paths = new List<string>(1);
            // The same sanitising is used when writing, so lookups build exactly the file names
            // that writes produce.
            var fileName = SanitiseFileName(outfitId) + RecordExtension;
            foreach (SlotAspect category in Enum.GetValues(typeof(SlotAspect)))
            {
                var candidate = Path.Combine(accountRoot, category.ToString(), fileName);
                if (File.Exists(candidate))
                {
                    paths.Add(candidate);
                }
            }
            return paths;
        }

        private static async Task<string> WriteRecordAsync(
            string accountRoot, SlotAspect category, EquippableGroupDto record)
        {
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // write costs only a check.
            var folder = Path.Combine(accountRoot, category.ToString());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, SanitiseFileName(record.id) + RecordExtension);
            var json = JsonConvert.SerializeObject(record, Formatting.Indented);
            await WriteAtomicallyAsync(path, json);
            return path;
        }

        /// <summary>
        /// JSON errors give null and a warning, so listing skips that file. I/O errors propagate,
        /// and a single unreadable file then fails the calling operation through its catch.
        /// </summary>
        private async Task<EquippableGroupDto> ReadRecordAsync(string path)
        {
            try
            {
                var json = await File.ReadAllTextAsync(path);
                return JsonConvert.DeserializeObject<EquippableGroupDto>(json);
            }
            catch (JsonException e)
            {
                _logger.LogWarning("[LocalOutfits] Skipping unreadable outfit '" + path + "': " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds a thumbnail reference to a record without disturbing any other
        /// field: the absolute <c>file://</c> url rides on the existing
        /// <see cref="EquippableGroupDto.url"/> field.
        /// </summary>
        private static EquippableGroupDto WithThumbnailUrl(EquippableGroupDto record, string accountRoot)
        {
            // Built from the absolute file path, so the url carries a file URI with characters
            // such as spaces percent-encoded.
            var thumbnail = ThumbnailPath(accountRoot, record.id);
            if (!File.Exists(thumbnail))
            {
                return record;
            }
            return new EquippableGroupDto
            {
                name = record.name,
                type = record.type,
                id = record.id,
                url = new Uri(thumbnail).AbsoluteUri,
                created_date = record.created_date,
                saved_auras = record.saved_auras
            };
        }

        /// <summary>
        /// The thumbnail name uses the sanitised id, matching the record file's name.
        /// </summary>
        private static string ThumbnailPath(string accountRoot, string outfitId)
        {
            return Path.Combine(accountRoot, ThumbnailsDirName, SanitiseFileName(outfitId) + ".png");
        }

        private static async Task WriteThumbnailAsync(string accountRoot, string outfitId, byte[] pngBytes)
        {
            // Any existing thumbnail for the id is overwritten in full.
            Directory.CreateDirectory(Path.Combine(accountRoot, ThumbnailsDirName));
            await File.WriteAllBytesAsync(ThumbnailPath(accountRoot, outfitId), pngBytes);
        }

        /// <summary>
        /// Missing file, a JSON null, or unreadable JSON all give a fresh StoreMeta with
        /// serverImportComplete false. After a damaged bookkeeping file the import can run again,
        /// but it skips ids already stored, so existing records are kept.
        /// </summary>
        private async Task<StoreMeta> ReadMetaAsync(string accountRoot)
        {
            var path = Path.Combine(accountRoot, MetaFileName);
            if (!File.Exists(path))
            {
                return new StoreMeta();
            }
            try
            {
                var json = await File.ReadAllTextAsync(path);
                return JsonConvert.DeserializeObject<StoreMeta>(json) ?? new StoreMeta();
            }
            catch (JsonException e)
            {
                _logger.LogWarning("[LocalOutfits] Unreadable store file '" + path + "': " + e.Message);
                return new StoreMeta();
            }
        }

        private static async Task WriteMetaAsync(string accountRoot, StoreMeta meta)
        {
            // The account folder may not exist yet when an import for an empty account writes only
            // this file.
            Directory.CreateDirectory(accountRoot);
            var json = JsonConvert.SerializeObject(meta, Formatting.Indented);
            await WriteAtomicallyAsync(Path.Combine(accountRoot, MetaFileName), json);
        }

        /// <summary>
        /// Writes to a <c>.tmp</c> sibling, then moves it over the target in a
        /// single filesystem operation: <c>File.Replace</c> when the target exists,
        /// <c>File.Move</c> otherwise.
        /// </summary>
        private static async Task WriteAtomicallyAsync(string path, string contents)
        {
            // Example: "x.json" writes "x.json.tmp" first. A temp file left by an earlier crash is
            // simply overwritten here.
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, contents);
            if (File.Exists(path))
            {
                // Passing null as the backup path means no backup copy of the replaced file is
                // kept.
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so callers report success even if the file remains.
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
            catch (Exception e)
            {
                _logger.LogWarning("[LocalOutfits] Could not delete '" + path + "': " + e.Message);
            }
        }

        /// <summary>
        /// Full paths normalise relative segments; ignoring case means two paths that differ only
        /// by case count as the same file.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps token-derived subjects filesystem-safe. A subject like
        /// <c>google-oauth2|…</c> carries a pipe, which Windows reserves outright;
        /// every character outside the plain ASCII name set is replaced.
        /// </summary>
        private static string SanitiseFileName(string value)
        {
            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                var safe = (c >= 'a' && c <= 'z') ||
                           (c >= 'A' && c <= 'Z') ||
                           (c >= '0' && c <= '9') ||
                           c == '-' || c == '_';
                if (!safe)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Compared against a file's first bytes in ReadArchive before any zip parsing is tried.
        /// </summary>
        private static readonly byte[] ZipSignature = { 0x50, 0x4B, 0x03, 0x04 };

        /// <summary>
        /// The store's own bookkeeping.
        /// </summary>
        private sealed class StoreMeta
        {
            public int version { get; set; } = MetaVersion;
            public bool serverImportComplete { get; set; }
        }
    }
}
