using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.PostEffects;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Reads what an outfit holds, slot by slot and component by component.
    /// </summary>
    public static class OutfitContentReader
    {
        /// <summary>
        /// The category an outfit declares it to be (<c>saved_auras["category"]</c>), or its
        /// <see cref="EffectiveCategory"/> when it declares none.
        /// </summary>
        public static SlotAspect SavedCategory(EquippableGroupDto outfit)
        {
            return StoredCategory(outfit) ?? EffectiveCategory(outfit);
        }

        /// <summary>
        /// The category an outfit declares it to be (<c>saved_auras["category"]</c>), or
        /// <c>null</c> when it declares none.
        /// </summary>
        public static SlotAspect? StoredCategory(EquippableGroupDto outfit)
        {
            if (outfit?.saved_auras == null) return null;
            if (!outfit.saved_auras.TryGetValue(OutfitKeys.Category, out var entries)) return null;
            if (entries == null || entries.Count == 0) return null;

            var stored = entries[0]?.category;
            if (string.IsNullOrEmpty(stored)) return null;

            // An unknown category is treated as undeclared.
            return (Enum.TryParse(stored, out SlotAspect category)
                    && Enum.IsDefined(typeof(SlotAspect), category))
                ? category
                : (SlotAspect?)null;
        }

        /// <summary>
        /// The gear family an outfit holds, judged from its non-empty slot entries rather than
        /// from its stored category; <c>null</c> when it holds none.
        /// </summary>
        public static SlotAspect? GearScope(EquippableGroupDto outfit)
        {
            var person = false;
            var equipment = false;
            var location = false;
            var environment = false;
            if (outfit?.saved_auras != null)
            {
                foreach (var branch in outfit.saved_auras)
                {
                    if (OutfitKeys.IsReserved(branch.Key) || branch.Value == null || branch.Value.Count == 0) continue;
                    var forSlot = SlotRegistry.FromKebab(branch.Key);
                    if (forSlot == null) continue;
                    switch (SlotRegistry.BaseAspectOf(forSlot.Value))
                    {
                        case SlotAspect.Person: person = true; break;
                        case SlotAspect.Equipment: equipment = true; break;
                        case SlotAspect.Location: location = true; break;
                        case SlotAspect.Environment: environment = true; break;
                    }
                }
            }
            return SlotRegistry.GearScope(person, equipment, location, environment);
        }

        /// <summary>
        /// The kind of outfit its content describes: the <see cref="GearScope"/> when it has no
        /// active post-effects; <see cref="SlotAspect.All"/> when it has gear and active
        /// post-effects, or nothing at all; <see cref="SlotAspect.PostFX"/> when it has only
        /// active post-effects.
        /// </summary>
        public static SlotAspect EffectiveCategory(EquippableGroupDto outfit)
        {
            var gear = GearScope(outfit);
            var effects = IsPostFxActive(PostFx(outfit));
            if (gear == null) return effects ? SlotAspect.PostFX : SlotAspect.All;
            return effects ? SlotAspect.All : gear.Value;
        }

        /// <summary>
        /// Whether an outfit holds any gear in <paramref name="scope"/>, or, when the scope has a
        /// post-effects component, any active post-effects.
        /// </summary>
        public static bool HasContent(EquippableGroupDto outfit, SlotAspect scope)
        {
            if (outfit?.saved_auras == null) return false;

            foreach (var slot in SlotRegistry.SlotsFor(scope))
            {
                if (outfit.saved_auras.TryGetValue(SlotRegistry.Kebab(slot), out var entries)
                    && entries != null && entries.Count > 0)
                {
                    return true;
                }
            }

            foreach (var role in SlotRegistry.ComponentsOf(scope))
            {
                if (role == SlotAspect.PostFX && IsPostFxActive(PostFx(outfit))) return true;
            }

            return false;
        }

        /// <summary>
        /// The slice of an outfit belonging to one category: that category's slots, plus the
        /// post-effects when the category has them as a component. Everything else is dropped.
        /// </summary>
        public static EquippableGroupDto ScopedTo(EquippableGroupDto outfit, SlotAspect scope)
        {
            if (outfit == null) return null;

            var saved = new Dictionary<string, List<EquippableDto>>
            {
                [OutfitKeys.Category] = new List<EquippableDto> { new EquippableDto { category = scope.ToString() } },
            };

            foreach (var slot in SlotRegistry.SlotsFor(scope))
            {
                var key = SlotRegistry.Kebab(slot);
                saved[key] = outfit.saved_auras != null && outfit.saved_auras.TryGetValue(key, out var entries) && entries != null
                    ? new List<EquippableDto>(entries)
                    : new List<EquippableDto>();
            }

            var settings = PostFx(outfit);
            foreach (var role in SlotRegistry.ComponentsOf(scope))
            {
                if (role == SlotAspect.PostFX && settings != null)
                {
                    saved[OutfitKeys.PostFx] = new List<EquippableDto> { new EquippableDto { settings = settings } };
                }
            }

            return new EquippableGroupDto
            {
                name = outfit.name,
                type = scope,
                id = outfit.id,
                url = outfit.url,
                created_date = outfit.created_date,
                saved_auras = saved,
            };
        }

        /// <summary>
        /// The one post-effects entry in an outfit, or <c>null</c> when it carries none.
        /// </summary>
        public static PostFxSettingsDto PostFx(EquippableGroupDto outfit)
        {
            if (outfit?.saved_auras == null) return null;
            if (!outfit.saved_auras.TryGetValue(OutfitKeys.PostFx, out var entries)) return null;
            if (entries == null || entries.Count == 0) return null;
            return entries[0]?.settings;
        }

        /// <summary>
        /// Whether <paramref name="s"/> enables any effect at all, so an all-off profile does not
        /// count as content.
        /// </summary>
        public static bool IsPostFxActive(PostFxSettingsDto s)
            => s != null && IsPostFxActive(s.color, s.bloom, s.distortion, s.vignette);

        /// <summary>
        /// Whether any of the given post-effects is turned on.
        /// </summary>
        public static bool IsPostFxActive(
            ColorAdjustmentsState color,
            BloomState bloom,
            DistortionState distortion,
            VignetteState vignette)
        {
            return PostEffectsStore.IsActive(color)
                || PostEffectsStore.IsActive(bloom)
                || PostEffectsStore.IsActive(distortion)
                || PostEffectsStore.IsActive(vignette);
        }
    }
}
