using VelvoVo.ZenneLor.Core.Equipment;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    public sealed class DraftStore
    {
        public DraftStore(EquipmentStore equipmentStore)
        {
            // Any change to the equipment marks the draft as having unsaved changes. Setting the
            // scene identity is not a change to the scene, so it stays explicit.
            equipmentStore.Changed += () => IsDirty = true;
        }

        public string SceneId { get; private set; }

        public string SceneName { get; private set; }

        public bool IsDirty { get; private set; }

        internal void SetScene(string sceneId, string sceneName)
        {
            SceneId = sceneId;
            SceneName = sceneName;
        }

        internal void ClearDirty()
        {
            IsDirty = false;
        }
    }
}
