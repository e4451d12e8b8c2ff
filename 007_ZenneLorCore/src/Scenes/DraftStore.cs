using VelvoVo.ZenneLor.Core.Equipment;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Which saved scene the Builder's draft is "bound" to. This tracks which
/// saved scene, if any, the current draft was last saved as or loaded from,
/// and whether it has unsaved changes since.
/// Null (<c>SceneId</c>/<c>SceneName</c>) for a brand-new, never-saved draft.
/// </summary>
public sealed class DraftStore
{
    public string SceneId { get; private set; }
    public string SceneName { get; private set; }
    public bool IsDirty { get; private set; }

    public DraftStore(EquipmentStore equipmentStore)
    {
        // Any equipment change marks this draft as having unsaved changes.
        equipmentStore.Changed += () => IsDirty = true;
    }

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
