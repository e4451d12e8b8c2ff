namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Renames the current draft/scene. Pure app-layer state change + persist —
/// no engine dependency.
/// </summary>
public sealed class SetDraftNameUseCase
{
    private readonly DraftStore _draftStore;
    private readonly SaveDraftUseCase _saveDraft;

    public SetDraftNameUseCase(DraftStore draftStore, SaveDraftUseCase saveDraft)
    {
        _draftStore = draftStore;
        _saveDraft = saveDraft;
    }

    public void Execute(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        _draftStore.SetScene(_draftStore.SceneId, name);
        _saveDraft.Execute();
    }
}
