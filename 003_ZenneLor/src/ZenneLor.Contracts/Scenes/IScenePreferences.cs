using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Contracts.Scenes
{
    /// <summary>
    /// Draft persistence for the look under construction. Null from the getter
    /// when no draft has been saved yet.
    /// </summary>
    public interface IScenePreferences
    {
        EquippableGroupDto GetDraft();
        void SaveDraft(EquippableGroupDto draft);
    }
}
