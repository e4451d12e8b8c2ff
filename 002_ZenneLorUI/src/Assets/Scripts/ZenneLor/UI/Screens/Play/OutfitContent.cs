using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Outfits;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    /// <summary>
    /// Reads an <see cref="EquippableGroupDto"/>'s contents headlessly, so the Outfits screen
    /// can label, group and title saved outfits.
    /// </summary>
    internal static class OutfitContent
    {
        /// <returns>The outfit's saved <see cref="SlotAspect"/> as read by
        /// <see cref="OutfitContentReader.SavedCategory"/>.</returns>
        public static SlotAspect EffectiveCategory(EquippableGroupDto outfit) =>
            OutfitContentReader.SavedCategory(outfit);

        /// <summary>True when the outfit's saved category is the quick-load
        /// (<see cref="SlotAspect.FullOutfit"/>) category.</summary>
        public static bool IsQuickLoad(EquippableGroupDto outfit) =>
            outfit != null && EffectiveCategory(outfit) == SlotAspect.FullOutfit;

        /// <summary>
        /// The card/bubble label: "Quick Load" for a quick-load, otherwise the gear scope's name
        /// ("Scene", "Character", "Stage Set", ...), prefixed with "PostFX & " when the outfit
        /// carries an active PostFX. With no gear scope at all it reads "PostFX".
        /// </summary>
        public static string ContentLabel(EquippableGroupDto outfit)
        {
            if (outfit == null) return string.Empty;
            if (IsQuickLoad(outfit)) return "Quick Load";
            var category = OutfitContentReader.GearScope(outfit);
            if (category == null) return "PostFX";
            // PostFX before the scope word — "PostFX & Hair".
            return HasPostFx(outfit) ? "PostFX & " + ScopeName(category.Value)
                                     : ScopeName(category.Value);
        }

        /// <summary>
        /// True when loading <paramref name="outfit"/> replaces everything in the scene: it is
        /// not a PostFX effect, and no quick-load slot outside the outfit's own category scope
        /// currently has anything equipped.
        /// </summary>
        public static bool ReplacesWholeScene(EquippableGroupDto outfit, EquipmentStore equipment)
        {
            var category = EffectiveCategory(outfit);
            if (category == SlotAspect.PostFxEffect) return false;
            var scopeSlots = new HashSet<string>();
            foreach (var slot in SlotRegistry.SlotsFor(category))
                scopeSlots.Add(SlotRegistry.Kebab(slot));

            // Any occupied slot outside the outfit's scope survives the load.
            foreach (var slot in SlotRegistry.SlotsFor(SlotAspect.FullOutfit))
            {
                var kebab = SlotRegistry.Kebab(slot);
                if (!scopeSlots.Contains(kebab) && equipment.GetEquipped(kebab).Count > 0)
                    return false;
            }
            return true;
        }

        public static string SectionTitle(SlotAspect category)
        {
            switch (category)
            {
                default:                        return category.ToString();
                case SlotAspect.FullOutfit:     return "Quick Saves";
                case SlotAspect.FullOutfitScene:return "Scenes";
                case SlotAspect.FullOutfitCharacter: return "Characters";
                case SlotAspect.Person:         return "Person";
                case SlotAspect.FullOutfitBody: return "Equipment";
                case SlotAspect.StageSet:       return "Stage Sets";
                case SlotAspect.Location:       return "Locations";
                case SlotAspect.Effects:        return "Effects";
                case SlotAspect.PostFxEffect:   return "PostFX";
            }
        }

        private static bool HasPostFx(EquippableGroupDto outfit) =>
            OutfitContentReader.IsPostFxActive(OutfitContentReader.PostFx(outfit));

        private static string ScopeName(SlotAspect aspect)
        {
            switch (aspect)
            {
                default:                        return aspect.ToString();
                case SlotAspect.FullOutfitScene:return "Scene";
                case SlotAspect.FullOutfitCharacter: return "Character";
                case SlotAspect.StageSet:       return "Stage Set";
                case SlotAspect.Person:         return "Person";
                case SlotAspect.FullOutfitBody: return "Equipment";
                case SlotAspect.Location:       return "Location";
                case SlotAspect.Effects:        return "Effects";
            }
        }
    }
}
