using System;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.PostEffects;

namespace VelvoVo.ZenneLor.UI.Components
{
    // One read of everything the feature bar's indicator dots and tooltips describe. Each tab counts the equipped slots of its own aspect; the logo counts the equipped slots of all aspects. Post-FX is counted as active effects rather than equipped slots.
    public sealed class FeatureBarCounts
    {
        public static readonly FeatureBarCounts None = new();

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
                Environment = equipment.CountEquipped(SlotRegistry.SlotsFor(SlotAspect.Effects)),
                PostFx = postEffects.ActiveEffectCount,
                Total = equipment.CountEquipped(SlotRegistry.SlotsFor(SlotAspect.All)),
            };
        }
    }
}
