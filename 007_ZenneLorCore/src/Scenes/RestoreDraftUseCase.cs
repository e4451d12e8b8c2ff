using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Scenes;
using VelvoVo.ZenneLor.Core.Outfits;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Boot step: if a draft was left behind, restore it before the user starts
/// making changes. Async because loading the draft's outfit is.
/// </summary>
public sealed class RestoreDraftUseCase
{
    private readonly IScenePreferences _preferences;
    private readonly LoadOutfitUseCase _loadOutfit;
    private readonly DraftStore _draftStore;
    private readonly ILogger _logger;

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
        if (draft is null)
        {
            return Result<bool>.Ok(false); // fresh start, nothing to restore
        }

        var restored = await _loadOutfit.ExecuteAsync(draft);
        if (!restored.IsSuccess)
        {
            _logger.LogWarning($"[RestoreDraft] Failed to restore draft: {restored.Error}");
            return Result<bool>.Fail(restored.Error);
        }

        _draftStore.SetScene(draft.id, draft.name);
        return Result<bool>.Ok(true);
    }
}
