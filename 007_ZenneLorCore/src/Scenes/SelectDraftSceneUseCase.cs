namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Explicit switch of the scene the draft is bound to.
/// </summary>
public sealed class SelectDraftSceneUseCase
{
    private readonly DraftStore _draftStore;

    public SelectDraftSceneUseCase(DraftStore draftStore)
    {
        _draftStore = draftStore;
    }

    public void Execute(string sceneId, string sceneName)
    {
        _draftStore.SetScene(sceneId, sceneName);
    }
}
