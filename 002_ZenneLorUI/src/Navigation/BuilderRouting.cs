using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    ///   Pure routing decisions for the builder entry points. Centralising the
    ///   aspect → host-screen decision keeps the entry points in agreement about
    ///   which builder a selection belongs to.
    /// </summary>
    public static class BuilderRouting
    {
        /// <summary>
        ///   Which screen hosts an aspect's paper-doll scene: location and
        ///   effects own the set builder; every other aspect lives in the
        ///   character builder.
        /// </summary>
        public static ScreenId ScreenForAspect(SlotAspect aspect)
        {
            switch (aspect)
            {
                case SlotAspect.Location:
                case SlotAspect.Environment:
                    return ScreenId.SetBuilder;
                default:
                    return ScreenId.CharacterBuilder;
            }
        }
    }
}
