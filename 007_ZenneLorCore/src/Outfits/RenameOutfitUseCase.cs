using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Renames a saved outfit through <see cref="IOutfitRepository.UpdateOutfitsAsync"/>, then keeps
    /// the local replicas consistent: <see cref="OutfitStore"/> always, and the
    /// <see cref="DraftStore"/> scene title too when the renamed outfit is the loaded scene.
    /// </summary>
    public sealed class RenameOutfitUseCase
    {
        private readonly IOutfitRepository _repository;
        private readonly OutfitStore _store;
        private readonly DraftStore _draftStore;
        private readonly ILogger _logger;

        public RenameOutfitUseCase(IOutfitRepository repository, OutfitStore store, DraftStore draftStore, ILogger logger)
        {
            _repository = repository;
            _store = store;
            _draftStore = draftStore;
            _logger = logger;
        }

        public async Task<Result<EquippableGroupDto>> ExecuteAsync(EquippableGroupDto outfit, string newName)
        {
            if (outfit == null || string.IsNullOrEmpty(outfit.id))
            {
                return Result<EquippableGroupDto>.Fail("No outfit to rename.");
            }

            var name = newName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return Result<EquippableGroupDto>.Fail("Name is empty.");
            }
            if (name == outfit.name)
            {
                return Result<EquippableGroupDto>.Ok(outfit);
            }

            // saved_auras is shared, not copied: the same outfit, renamed.
            var renamed = new EquippableGroupDto
            {
                name = name,
                type = outfit.type,
                id = outfit.id,
                url = outfit.url,
                created_date = outfit.created_date,
                saved_auras = outfit.saved_auras,
            };

            var result = await _repository.UpdateOutfitsAsync(outfit.id, renamed);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"RenameOutfit failed: {result.Error}");
                return Result<EquippableGroupDto>.Fail(result.Error);
            }

            _store.ReplaceOutfit(renamed);

            // Keep the loaded scene's title in step with the saved name.
            if (_draftStore.SceneId == outfit.id)
            {
                _draftStore.SetScene(outfit.id, name);
            }

            _logger.Log($"Renamed outfit '{outfit.id}' to '{name}'.");
            return Result<EquippableGroupDto>.Ok(renamed);
        }
    }
}
