namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class SetDraftNameUseCase
    {
        readonly DraftStore _draftStore;
        readonly SaveDraftUseCase _saveDraft;

        public SetDraftNameUseCase(DraftStore draftStore, SaveDraftUseCase saveDraft)
        {
            _draftStore = draftStore;
            _saveDraft = saveDraft;
        }

        public void Execute(string name)
        {
            if (string.IsNullOrEmpty(name)) return;

            // Rename the current draft, keeping its scene id, and save it straight away.
            _draftStore.SetScene(_draftStore.SceneId, name);
            _saveDraft.Execute();
        }
    }
}
