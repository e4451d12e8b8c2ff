using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.PostEffects;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// What the feature bar is holding, by group, read from the equipment and
    /// post-effect stores.
    ///
    /// <para>
    /// None is the default so a panel that hasn't pushed yet reads as
    /// "nothing equipped".
    /// </para>
    /// </summary>
    public sealed class FeatureBarCounts
    {
        public static readonly FeatureBarCounts None = new FeatureBarCounts();

        public int Person { get; init; }
        public int Equipment { get; init; }
        public int Location { get; init; }
        public int Environment { get; init; }
        public int PostFx { get; init; }
        public int Total { get; init; }

        public static FeatureBarCounts From(EquipmentStore equipment, PostEffectsStore postEffects)
        {
            return new FeatureBarCounts
            {
                Person = equipment.CountEquipped(SlotRegistry.SlotsFor(SlotAspect.Person)),
                Equipment = equipment.CountEquipped(SlotRegistry.SlotsFor(SlotAspect.Equipment)),
                Location = equipment.CountEquipped(SlotRegistry.SlotsFor(SlotAspect.Location)),
                Environment = equipment.CountEquipped(SlotRegistry.SlotsFor(SlotAspect.Environment)),
                PostFx = postEffects.ActiveEffectCount,
                Total = equipment.CountEquipped(SlotRegistry.SlotsFor(SlotAspect.Scene))
            };
        }
    }
}
