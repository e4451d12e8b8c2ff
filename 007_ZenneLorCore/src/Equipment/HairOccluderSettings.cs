using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.AssetEditing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>Pure rules around a subslot's hair-occluder settings.</summary>
    /// <remarks>The user's choice for a (slot, index) subslot — <c>EquipmentStore</c> holds
    /// one per occupied subslot, seeded null at equip.</remarks>
    public static class HairOccluderSettings
    {
        /// <summary>The control is offered for the hair slots and for any row that offers its
        /// own occluder.</summary>
        public static bool IsOffered(string slotKey, HairOccluderInfoDto? info) =>
            slotKey == SlotRegistry.Kebab(Slot.Hair) ||
            slotKey == SlotRegistry.Kebab(Slot.FacialHair) ||
            info?.HasOwn == true;

        /// <summary>The effective settings: the chosen entry when there is one, else the
        /// default — on with the row's own shape for a row that offers its own, off for one
        /// that doesn't.</summary>
        public static HairOccluderSettingsDto Effective(
            HairOccluderSettingsDto? chosen, HairOccluderInfoDto? info)
        {
            if (chosen != null) return Normalised(chosen);
            var available = info?.HasOwn == true;
            return new HairOccluderSettingsDto
            {
                IsOn = available,
                Shape = HairOccluderShape.With(available ? info!.OwnShape : null),
                Excluded = Array.Empty<string>(),
            };
        }

        /// <summary>The canonical form: shape passed through <c>HairOccluderShape.With</c>,
        /// excluded de-duplicated and nulls dropped.</summary>
        public static HairOccluderSettingsDto? Normalised(HairOccluderSettingsDto? settings)
        {
            if (settings == null) return null;
            return new HairOccluderSettingsDto
            {
                IsOn = settings.IsOn,
                Shape = HairOccluderShape.With(settings.Shape),
                Excluded = (settings.Excluded ?? Array.Empty<string>())
                    .Where(id => id != null).Distinct().ToArray(),
            };
        }

        public static SavedHairOccluderDto? ToSaved(HairOccluderSettingsDto? settings)
        {
            var s = Normalised(settings);
            if (s == null) return null;
            return new SavedHairOccluderDto
            {
                on = s.IsOn, edge = s.Shape.Edge, radius = s.Shape.Radius, tilt = s.Shape.Tilt,
                head = s.Shape.Head, lift = s.Shape.Lift, height = s.Shape.Height,
                excluded = new List<string>(s.Excluded),
            };
        }

        public static HairOccluderSettingsDto? FromSaved(SavedHairOccluderDto? saved)
        {
            if (saved == null) return null;
            return Normalised(new HairOccluderSettingsDto
            {
                IsOn = saved.on,
                Shape = HairOccluderShape.With(null, saved.edge, saved.radius, saved.tilt,
                    saved.head, saved.lift, saved.height),
                Excluded = saved.excluded,
            });
        }
    }
}
