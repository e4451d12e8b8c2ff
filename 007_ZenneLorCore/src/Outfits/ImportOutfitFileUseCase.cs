using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Localization;
namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Reads an exported outfit archive the creator chose and, only once they confirm, adds it to their own
    /// library — as a new save, or over an existing one when its id is given.
    ///
    /// Reading is deliberately separate from adding: nothing touches the library until
    /// <see cref="AddToLibraryAsync"/> runs.
    /// </summary>
    public sealed class ImportOutfitFileUseCase
    {
        private readonly IOutfitArchiver _archiver;
        private readonly IOutfitRepository _repository;
        private readonly OutfitStore _store;
        private readonly LoadOutfitsUseCase _loadOutfits;
        private readonly ILogger _logger;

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

        /// <summary>
        /// Parse and validate before anything is added.
        /// </summary>
        public async Task<Result<OutfitArchiveDto>> ReadAsync(string path)
        {
            var read = await _archiver.ReadArchiveFileAsync(path);
            if (!read.IsSuccess)
            {
                _logger.LogWarning($"[ImportOutfitFile] '{path}' rejected: {read.Error}");
            }

            return read;
        }

        /// <summary>
        /// Saves the archive into the creator's library and returns the library's own copy of it, so the
        /// editor wears what lands in the grid rather than a near-copy of it.
        ///
        /// Without an <paramref name="overwriteId"/> the outfit is saved as a new record; with one, that
        /// record is updated in place. The thumbnail is then uploaded as its own request; a failed upload
        /// is logged but does not fail the import.
        /// </summary>
        public async Task<Result<EquippableGroupDto>> AddToLibraryAsync(OutfitArchiveDto archive, string? overwriteId = null)
        {
            if (archive?.outfit is null)
            {
                return Result<EquippableGroupDto>.Fail(Localizable.Text("There is no outfit to import."));
            }

            var name = archive.manifest?.name ?? archive.outfit.name;

            string id;
            EquippableGroupDto stored;

            if (string.IsNullOrEmpty(overwriteId))
            {
                var save = await _repository.SaveOutfitsAsync(archive.outfit);
                if (!save.IsSuccess)
                {
                    _logger.LogWarning($"[ImportOutfitFile] Could not save '{name}': {save.Error}");
                    return Result<EquippableGroupDto>.Fail($"'{name}' could not be added to your library: {save.Error}");
                }

                id = save.Value;
            }
            else
            {
                var replace = await _repository.UpdateOutfitsAsync(overwriteId, archive.outfit);
                if (!replace.IsSuccess)
                {
                    _logger.LogWarning($"[ImportOutfitFile] Could not overwrite '{overwriteId}' with '{name}': {replace.Error}");
                    return Result<EquippableGroupDto>.Fail($"'{name}' could not replace the existing save: {replace.Error}");
                }

                id = overwriteId;
            }

            await WriteThumbnailAsync(id, name, archive.thumbnailPng);

            await _loadOutfits.ExecuteAsync();
            stored = OutfitLookup.FindById(_store, id);

            // The write succeeded, but the refreshed library does not hold it, so there is nothing to hand back.
            if (stored is null)
            {
                _logger.LogWarning($"[ImportOutfitFile] '{name}' was written as '{id}' but is not in the refreshed library.");
                return Result<EquippableGroupDto>.Fail($"'{name}' was saved to your library but could not be read back. Try reopening this screen.");
            }

            _logger.Log($"[ImportOutfitFile] Imported '{name}' into the library as '{id}' ({(string.IsNullOrEmpty(overwriteId) ? "new record" : "overwrote existing")}).");
            return Result<EquippableGroupDto>.Ok(stored);
        }

        private async Task WriteThumbnailAsync(string id, string name, byte[]? png)
        {
            if (png is null || png.Length == 0)
            {
                _logger.Log($"[ImportOutfitFile] '{name}' carried no thumbnail.");
                return;
            }

            var upload = await _repository.UploadThumbnailAsync(id, png);
            if (!upload.IsSuccess)
            {
                _logger.LogWarning($"[ImportOutfitFile] Thumbnail for '{name}' could not be saved: {upload.Error}");
            }
        }
    }
}
