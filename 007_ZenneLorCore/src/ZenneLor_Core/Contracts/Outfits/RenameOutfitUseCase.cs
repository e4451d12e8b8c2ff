/*
 * Renames an outfit in a fixed order: validate the id and name, send the update, then bring local
 * state in line. The outfit store and the editor draft change only after the repository reports
 * success, so a failed request leaves both as they were. An unchanged name returns the original
 * outfit without any request.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Renames one outfit. The server route is a full update; the other metadata and the content are
    /// sent back unchanged, so only the displayed name moves. The outfit keeps its id, and if it is
    /// the scene in the editor the draft name follows.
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

            string name = newName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return Result<EquippableGroupDto>.Fail("Name is empty.");
            }

            // Compared after trimming, so renaming "Trip" to " Trip " is a no-op that still
            // reports success.
            if (name == outfit.name)
            {
                return Result<EquippableGroupDto>.Ok(outfit);
            }

            // The renamed copy holds the same saved_auras dictionary object as the original rather
            // than a copy of it.
            var renamed = new EquippableGroupDto
            {
                name = name,
                type = outfit.type,
                id = outfit.id,
                url = outfit.url,
                created_date = outfit.created_date,
                saved_auras = outfit.saved_auras,
            };

            Result<bool> result = await _repository.UpdateOutfitsAsync(outfit.id, renamed);
            if (!result.IsSuccess)
            {
                // The repository's error text goes to the caller as is.
                _logger.LogWarning($"RenameOutfit failed: {result.Error}");
                return Result<EquippableGroupDto>.Fail(result.Error);
            }

            // Runs after the update succeeds, so the local list never shows a name the server
            // rejected.
            _store.ReplaceOutfit(renamed);

            if (_draftStore.SceneId == outfit.id)
            {
                // Passes the trimmed name, matching what was sent to the server.
                _draftStore.SetScene(outfit.id, name);
            }

            _logger.Log($"Renamed outfit '{outfit.id}' to '{name}'.");
            return Result<EquippableGroupDto>.Ok(renamed);
        }
    }
}
