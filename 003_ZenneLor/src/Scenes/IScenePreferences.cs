using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Contracts.Scenes;

/// <summary>
/// Between launches the scene is the draft the preview drives, so
/// coming back to the app picks up where it left off. Not an outfit,
/// so nothing here writes to the registry.
/// </summary>
public interface IScenePreferences
{
    /// <summary>The draft waiting for this machine to wear, or the empty one before anything has been saved.</summary>
    EquippableGroupDto GetDraft();

    void SaveDraft(EquippableGroupDto draft);
}
