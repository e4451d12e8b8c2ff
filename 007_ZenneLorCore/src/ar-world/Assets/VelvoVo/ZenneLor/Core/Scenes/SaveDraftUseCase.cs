/*
 * Snapshots the live scene under DraftStore's current scene name and id, and writes it to
 * preferences as the draft.
 */
using VelvoVo.ZenneLor.Contracts.Scenes;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class SaveDraftUseCase
    {
        readonly SceneSnapshotBuilder _snapshots;
        readonly DraftStore _draftStore;
        readonly IScenePreferences _preferences;

        public SaveDraftUseCase(SceneSnapshotBuilder snapshots, DraftStore draftStore, IScenePreferences preferences)
        {
            _snapshots = snapshots;
            _draftStore = draftStore;
            _preferences = preferences;
        }

        public void Execute()
        {
            // Always built with the Avatar aspect, so only Avatar slots and components go into the
            // draft, whatever aspect the scene was saved under.
            var snapshot = _snapshots.Build(_draftStore.SceneName, _draftStore.SceneId, SlotAspect.Avatar);
            _preferences.SaveDraft(snapshot);
        }
    }
}
