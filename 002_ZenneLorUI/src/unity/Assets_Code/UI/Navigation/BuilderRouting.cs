using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>Aspect-to-builder dispatch. Set-family aspects go to the Set Builder, not the per-slot CharacterBuilder.</summary>
    public static class BuilderRouting
    {
        public static ScreenId ScreenForAspect(SlotAspect aspect) =>
            aspect is SlotAspect.ClothingSet or SlotAspect.Mask
                ? ScreenId.SetBuilder
                : ScreenId.CharacterBuilder;
    }
}
