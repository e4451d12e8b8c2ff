using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    // Two halves. Reading validates the archive file and only logs a rejection. AddToLibrary then
    // writes the outfit as a library record, followed by its thumbnail, and refreshes the library.
    public sealed class ImportOutfitFileUseCase
    {
        readonly IOutfitArchiver _archiver;
        readonly IOutfitRepository _repository;
        readonly OutfitStore _store;
        readonly LoadOutfitsUseCase _loadOutfits;
        readonly ILogger _logger;

        public ImportOutfitFileUseCase(
            IOutfitArchiver archiver,
            IOutfitRepository repository,
            OutfitStore store,
            LoadOutfitsUseCase loadOutfits,
            ILogger logger)
        {
            _archiver = archiver;
            _repository = repository;
            _store = store;
            _loadOutfits = loadOutfits;
            _logger = logger;
        }

        public async Task<Result<OutfitArchiveDto>> ReadAsync(string path)
        {
            Result<OutfitArchiveDto> read = await _archiver.ReadArchiveFileAsync(path);
            if (!read.IsSuccess)
                _logger.LogWarning($"[ImportOutfitFile] '{path}' rejected: {read.Error}");
            return read;
        }

        // overwriteId is the id of the library record to replace, or null to add a new record.
        // A new record goes through the repository's save path, an overwrite through its update
        // path.
        //
        // The returned DTO is resolved from the store after the refresh rather than echoed off
        // what was written.
        public async Task<Result<EquippableGroupDto>> AddToLibraryAsync(
            OutfitArchiveDto? archive, string overwriteId = null)
        {
            if (archive?.outfit == null)
                return Result<EquippableGroupDto>.Fail("There is no outfit to import.");

            string displayName = archive.manifest?.name ?? archive.outfit.name;

            string id;
            if (string.IsNullOrEmpty(overwriteId))
            {
                Result<string> created = await _repository.SaveOutfitsAsync(archive.outfit);
                if (!created.IsSuccess)
                {
                    _logger.LogWarning($"[ImportOutfitFile] Could not save '{displayName}': {created.Error}");
                    return Result<EquippableGroupDto>.Fail(
                        $"'{displayName}' could not be added to your library: {created.Error}");
                }
                id = created.Value;
            }
            else
            {
                Result<bool> updated = await _repository.UpdateOutfitsAsync(overwriteId, archive.outfit);
                if (!updated.IsSuccess)
                {
                    _logger.LogWarning($"[ImportOutfitFile] Could not overwrite '{overwriteId}' with '{displayName}': {updated.Error}");
                    return Result<EquippableGroupDto>.Fail(
                        $"'{displayName}' could not replace the existing save: {updated.Error}");
                }
                id = overwriteId;
            }

            await WriteThumbnailAsync(id, displayName, archive.thumbnailPng);

            // Fetch before resolving, or the record just written is not yet in the store.
            await _loadOutfits.ExecuteAsync();

            EquippableGroupDto written = OutfitLookup.FindById(_store, id);
            if (written == null)
            {
                _logger.LogWarning($"[ImportOutfitFile] '{displayName}' was written as '{id}' but is not in the refreshed library.");
                return Result<EquippableGroupDto>.Fail(
                    $"'{displayName}' was saved to your library but could not be read back. Try reopening this screen.");
            }

            _logger.Log($"[ImportOutfitFile] Imported '{displayName}' into the library as '{id}' " +
                        $"({(string.IsNullOrEmpty(overwriteId) ? "new record" : "overwrote existing")}).");
            return Result<EquippableGroupDto>.Ok(written);
        }

        async Task WriteThumbnailAsync(string id, string displayName, byte[] png)
        {
            if (png == null || png.Length == 0)
            {
                _logger.Log($"[ImportOutfitFile] '{displayName}' carried no thumbnail.");
                return;
            }

            Result<bool> uploaded = await _repository.UploadThumbnailAsync(id, png);
            if (!uploaded.IsSuccess)
                _logger.LogWarning($"[ImportOutfitFile] Thumbnail for '{displayName}' could not be saved: {uploaded.Error}");
        }
    }
}
