/*
 * Restores the saved draft, if one exists, by loading it through LoadOutfitUseCase and then
 * pointing DraftStore at the draft's id and name. The bool result tells the two success cases
 * apart: Ok(false) means no draft was stored, and Ok(true) means the draft was loaded. A failed
 * load is logged and returned as a failure carrying the load's error.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Scenes;
using VelvoVo.ZenneLor.Core.Outfits;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class RestoreDraftUseCase
    {
        readonly IScenePreferences _preferences;
        readonly LoadOutfitUseCase _loadOutfit;
        readonly DraftStore _draftStore;
        readonly ILogger _logger;

        public RestoreDraftUseCase(
            IScenePreferences preferences,
            LoadOutfitUseCase loadOutfit,
            DraftStore draftStore,
            ILogger logger)
        {
            _preferences = preferences;
            _loadOutfit = loadOutfit;
            _draftStore = draftStore;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync()
        {
            var draft = _preferences.GetDraft();
            if (draft == null)
            {
                return Result<bool>.Ok(false);
            }

            var result = await _loadOutfit.ExecuteAsync(draft);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[RestoreDraft] Failed to restore draft: {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            // Set only after a successful load, so a failed restore leaves DraftStore's current
            // scene untouched.
            _draftStore.SetScene(draft.id, draft.name);
            return Result<bool>.Ok(true);
        }
    }
}
