/*
 * Points DraftStore at the given scene id and name, which SaveDraftUseCase later uses as the draft
 * snapshot's id and name.
 */
namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class SelectDraftSceneUseCase
    {
        readonly DraftStore _draftStore;

        public SelectDraftSceneUseCase(DraftStore draftStore)
        {
            _draftStore = draftStore;
        }

        public void Execute(string sceneId, string sceneName)
        {
            _draftStore.SetScene(sceneId, sceneName);
        }
    }
}
