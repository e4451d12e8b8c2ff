using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;
namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Removes an outfit from the creator's library and from the in-memory store.
    ///
    /// If the deleted outfit is the one the build session is currently editing, the draft is reset too —
    /// otherwise "Build" would keep offering an outfit that no longer exists.
    /// </summary>
    public sealed class DeleteOutfitUseCase
    {
        private readonly IOutfitRepository _repository;
        private readonly OutfitStore _store;
        private readonly DraftStore _draftStore;
        private readonly ILogger _logger;

        public DeleteOutfitUseCase(IOutfitRepository repository, OutfitStore store, DraftStore draftStore, ILogger logger)
        {
            _repository = repository;
            _store = store;
            _draftStore = draftStore;
            _logger = logger;
        }

        /// <summary>True once the outfit is removed; a failed result (with the message in the log) if the delete is rejected.</summary>
        public async Task<Result<bool>> ExecuteAsync(string outfitId)
        {
            if (string.IsNullOrEmpty(outfitId))
            {
                return Result<bool>.Fail("No outfit id.");
            }

            var result = await _repository.DeleteAsync(outfitId);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"DeleteOutfit failed: {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            _store.RemoveOutfit(outfitId);

            if (_draftStore.SceneId == outfitId)
            {
                _draftStore.SetScene(null, null);
            }

            _logger.Log($"Deleted outfit '{outfitId}'.");
            return Result<bool>.Ok(true);
        }
    }
}
