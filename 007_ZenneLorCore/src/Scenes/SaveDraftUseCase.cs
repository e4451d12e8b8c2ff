using VelvoVo.ZenneLor.Contracts.Scenes;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Writes the current state to persist as the draft. Used by every silent
/// autosave path.
/// </summary>
public sealed class SaveDraftUseCase
{
    private readonly SceneSnapshotBuilder _snapshots;
    private readonly DraftStore _draftStore;
    private readonly IScenePreferences _preferences;

    public SaveDraftUseCase(
        SceneSnapshotBuilder snapshots,
        DraftStore draftStore,
        IScenePreferences preferences)
    {
        _snapshots = snapshots;
        _draftStore = draftStore;
        _preferences = preferences;
    }

    public void Execute()
    {
        _preferences.SaveDraft(_snapshots.Build(_draftStore.SceneName, _draftStore.SceneId, SlotAspect.All));
    }
}
