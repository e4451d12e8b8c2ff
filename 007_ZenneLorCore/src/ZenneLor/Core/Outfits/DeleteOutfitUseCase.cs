/*
 * Deletes an outfit in storage, then removes it from OutfitStore and the draft, and returns a
 * Result holding true on success. If the repository fails, the failure is logged as a warning and
 * returned with the same error text, and nothing in memory changes.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    public sealed class DeleteOutfitUseCase
    {
        readonly IOutfitRepository _repository;
        readonly OutfitStore _store;
        readonly DraftStore _draftStore;
        readonly ILogger _logger;

        public DeleteOutfitUseCase(
            IOutfitRepository repository,
            OutfitStore store,
            DraftStore draftStore,
            ILogger logger)
        {
            _repository = repository;
            _store      = store;
            _draftStore = draftStore;
            _logger     = logger;
        }

        // Deleting the outfit the draft refers to also clears the draft, since its subject is gone.
        public async Task<Result<bool>> ExecuteAsync(string outfitId)
        {
            if (string.IsNullOrEmpty(outfitId))
                return Result<bool>.Fail("No outfit id.");

            Result<bool> deleted = await _repository.DeleteAsync(outfitId);
            if (!deleted.IsSuccess)
            {
                _logger.LogWarning($"DeleteOutfit failed: {deleted.Error}");
                return Result<bool>.Fail(deleted.Error);
            }

            // The store is updated only after the repository succeeds, so memory never drops an
            // outfit that is still stored.
            _store.RemoveOutfit(outfitId);
            if (_draftStore.SceneId == outfitId)
                _draftStore.SetScene(null, null);

            _logger.Log($"Deleted outfit '{outfitId}'.");
            return Result<bool>.Ok(true);
        }
    }
}
