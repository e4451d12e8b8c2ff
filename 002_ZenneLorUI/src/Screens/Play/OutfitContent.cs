using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    // Play-screen reads over the preset model — what a preset contains and whether it is
    // being worn. The content rules live in Core.Outfits.OutfitContentReader.
    internal static class OutfitContent
    {
        public static SlotAspect EffectiveCategory(EquippableGroupDto outfit) => OutfitContentReader.SavedCategory(outfit);

        public static bool IsFaeScape(EquippableGroupDto outfit) => outfit != null && EffectiveCategory(outfit) == SlotAspect.All;

        // The short caption on an outfit tile: what the preset contains, plus the layered
        // PostFX when one is saved.
        public static string ContentLabel(LanguageStore languageStore, EquippableGroupDto outfit)
        {
            if (outfit == null)
            {
                return string.Empty;
            }
            if (IsFaeScape(outfit))
            {
                return languageStore.Translate("FaeScape");
            }
            SlotAspect? scope = OutfitContentReader.GearScope(outfit);
            if (scope == null)
            {
                SlotAspect category = EffectiveCategory(outfit);
                return !HasPostFx(outfit) && category != SlotAspect.PostFX
                    ? languageStore.Translate(ScopeName(category))
                    : languageStore.Translate("PostFX");
            }
            string gear = languageStore.Translate(ScopeName(scope.Value));
            return HasPostFx(outfit) ? languageStore.Translate("PostFX & {0}", gear) : gear;
        }

        // Whether wearing this preset replaces the whole composed scene with the preset's
        // own — every non-FaeScape slot is covered by the preset and nothing is left worn
        // outside it. Only then does the "replaces" warning apply.
        public static bool ReplacesWholeScene(EquippableGroupDto outfit, EquipmentStore equipment)
        {
            SlotAspect category = EffectiveCategory(outfit);
            if (category == SlotAspect.PostFX)
            {
                return false; // a look layers over the scene; it never replaces it
            }
            var covered = new HashSet<string>();
            foreach (Slot slot in SlotRegistry.SlotsFor(category))
            {
                covered.Add(SlotRegistry.Kebab(slot));
            }
            foreach (Slot slot in SlotRegistry.SlotsFor(SlotAspect.All))
            {
                string key = SlotRegistry.Kebab(slot);
                if (!covered.Contains(key) && equipment.GetEquipped(key).Count > 0)
                {
                    return false;
                }
            }
            return true;
        }

        // Whether a preset is the same as what is worn now. Reserved contract keys are
        // stored beside the slots but never count as a difference.
        public static bool IsWorn(EquippableGroupDto preset, EquipmentStore equipment, PostEffectsStore postEffects, Func<string, bool> isKnown)
        {
            if (preset == null)
            {
                return false;
            }
            SlotAspect category = EffectiveCategory(preset);
            var presetItems = new List<string>();
            if (preset.saved_auras != null)
            {
                foreach (var slot in preset.saved_auras)
                {
                    if (OutfitKeys.IsReserved(slot.Key) || slot.Value == null)
                    {
                        continue;
                    }
                    foreach (EquippableDto item in slot.Value)
                    {
                        string id = item?.item_id;
                        if (!string.IsNullOrEmpty(id) && isKnown(id))
                        {
                            presetItems.Add(id);
                        }
                    }
                }
            }
            var wornItems = new List<string>();
            foreach (Slot slot in SlotRegistry.SlotsFor(category))
            {
                wornItems.AddRange(equipment.GetEquipped(SlotRegistry.Kebab(slot)));
            }
            if (!SameItems(presetItems, wornItems))
            {
                return false;
            }
            if (!SlotRegistry.ComponentsOf(category).Contains(SlotAspect.PostFX))
            {
                return presetItems.Count > 0;
            }
            // A look counts only over content: on an all-empty preset that layers onto a
            // worn look the post settings differ but the card never changed, so the
            // selection must not move to it.
            PostFxSettingsDto look = OutfitContentReader.PostFx(preset);
            bool sameLook = (look?.color ?? ColorAdjustmentsState.Default).Equals(postEffects.Color)
                && (look?.bloom ?? BloomState.Default).Equals(postEffects.Bloom)
                && (look?.distortion ?? DistortionState.Default).Equals(postEffects.Distortion)
                && (look?.vignette ?? VignetteState.Default).Equals(postEffects.Vignette);
            return sameLook && (presetItems.Count > 0 || OutfitContentReader.IsPostFxActive(look));
        }

        private static bool SameItems(List<string> left, List<string> right)
        {
            if (left.Count != right.Count)
            {
                return false;
            }
            left.Sort(StringComparer.Ordinal);
            right.Sort(StringComparer.Ordinal);
            for (int i = 0; i < left.Count; i++)
            {
                if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        public static string SectionTitle(LanguageStore languageStore, SlotAspect category)
        {
            string source = category switch
            {
                SlotAspect.All => Localizable.Text("FaeScapes"),
                SlotAspect.Scene => Localizable.Text("Scenes"),
                SlotAspect.Character => Localizable.Text("Characters"),
                SlotAspect.Person => Localizable.Text("Person"),
                SlotAspect.Equipment => Localizable.Text("Equipment"),
                SlotAspect.Set => Localizable.Text("Stage Sets"),
                SlotAspect.Location => Localizable.Text("Locations"),
                SlotAspect.Environment => Localizable.Text("Effects"),
                SlotAspect.PostFX => Localizable.Text("PostFX"),
                _ => category.ToString(),
            };
            return languageStore.Translate(source);
        }

        // True when the preset carries an active post look.
        private static bool HasPostFx(EquippableGroupDto outfit)
            => OutfitContentReader.IsPostFxActive(OutfitContentReader.PostFx(outfit));

        private static string ScopeName(SlotAspect aspect) => aspect switch
        {
            SlotAspect.Scene => Localizable.Text("Scene"),
            SlotAspect.Character => Localizable.Text("Character"),
            SlotAspect.Set => Localizable.Text("Stage Set"),
            SlotAspect.Person => Localizable.Text("Person"),
            SlotAspect.Equipment => Localizable.Text("Equipment"),
            SlotAspect.Location => Localizable.Text("Location"),
            SlotAspect.Environment => Localizable.Text("Effects"),
            _ => aspect.ToString(),
        };
    }
}
