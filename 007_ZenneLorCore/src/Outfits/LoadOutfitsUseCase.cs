/*
 * Refreshes the shared outfit list: it awaits the server-import and starter-outfit steps, then
 * lists the outfits from the repository and hands them to the store, which raises its Changed
 * event. When the listing fails, it logs a warning and returns the error, and the store keeps its
 * current outfits.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Loads outfits from <see cref="IOutfitRepository"/> into <see cref="OutfitStore"/> and imports
    /// server avatar outfits plus the starter outfits once.
    /// </summary>
    public sealed class LoadOutfitsUseCase
    {
        private readonly IOutfitRepository _repository;
        private readonly OutfitStore _store;
        private readonly ImportServerOutfitsUseCase _importServerOutfits;
        private readonly AddStarterOutfitsUseCase _addStarterOutfits;
        private readonly ILogger _logger;

        public LoadOutfitsUseCase(
            IOutfitRepository repository,
            OutfitStore store,
            ImportServerOutfitsUseCase importServerOutfits,
            AddStarterOutfitsUseCase addStarterOutfits,
            ILogger logger)
        {
            _repository = repository;
            _store = store;
            _importServerOutfits = importServerOutfits;
            _addStarterOutfits = addStarterOutfits;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync()
        {
            // Both steps are awaited in order before listing, so the list is read only after each
            // has finished.
            await _importServerOutfits.EnsureImportedAsync();
            await _addStarterOutfits.EnsureAddedAsync();

            var result = await _repository.ListAsync();
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"LoadOutfits failed: {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            // This replaces the whole list rather than merging into it, and the store turns a null
            // list into an empty one.
            _store.SetOutfits(result.Value);
            _logger.Log($"Loaded {result.Value.Count} outfits.");
            return Result<bool>.Ok(true);
        }
    }
}
