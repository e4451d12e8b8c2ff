using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Derived views over a saved outfit.
    /// </summary>
    public static class OutfitContentReader
    {
        public static SlotAspect SavedCategory(EquippableGroupDto outfit)
        {
            return StoredCategory(outfit) ?? EffectiveCategory(outfit);
        }

        // Nullable because "no scope stamped" is a real outcome distinct from a stored scope. Those
        // outfits get their scope derived from the content (EffectiveCategory); a stored scope always
        // wins.
        public static SlotAspect? StoredCategory(EquippableGroupDto outfit)
        {
            if (outfit?.saved_auras == null)
            {
                return null;
            }

            if (!outfit.saved_auras.TryGetValue("category", out List<EquippableDto> list))
            {
                return null;
            }

            if (list == null || list.Count == 0)
            {
                return null;
            }

            string name = list[0]?.category;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!Enum.TryParse(name, out SlotAspect aspect))
            {
                return null;
            }

            // A numeric string parses to any value; only a defined aspect counts as stored.
            return Enum.IsDefined(typeof(SlotAspect), aspect) ? aspect : (SlotAspect?)null;
        }

        /// <summary>
        /// The gear scope a gear outfit declares, read off the content: the union of the gear bases
        /// carrying anything. Post effects never count; they scope a post effect, not a gear set.
        /// </summary>
        public static SlotAspect? GearScope(EquippableGroupDto outfit)
        {
            bool aura = false, arm = false, hand = false, body = false;

            if (outfit?.saved_auras != null)
            {
                foreach (KeyValuePair<string, List<EquippableDto>> kv in outfit.saved_auras)
                {
                    if (OutfitKeys.IsReserved(kv.Key) || kv.Value == null || kv.Value.Count == 0)
                    {
                        continue;
                    }

                    Slot? slot = SlotRegistry.FromKebab(kv.Key);
                    if (!slot.HasValue)
                    {
                        continue;
                    }

                    switch (SlotRegistry.BaseAspectOf(slot.Value))
                    {
                        case SlotAspect.Aura: aura = true; break;
                        case SlotAspect.Arm: arm = true; break;
                        case SlotAspect.Hand: hand = true; break;
                        case SlotAspect.Body: body = true; break;
                    }
                }
            }

            return SlotRegistry.GearScope(aura, arm, hand, body);
        }

        public static SlotAspect EffectiveCategory(EquippableGroupDto outfit)
        {
            SlotAspect? gear = GearScope(outfit);
            bool postFx = IsPostFxActive(PostFx(outfit));

            // A post-effect-only outfit answers Post FX; a gear outfit that also carries an active
            // post effect answers Gear, as does an outfit that carries neither.
            if (!gear.HasValue)
            {
                return postFx ? SlotAspect.PostFx : SlotAspect.Gear;
            }

            return postFx ? SlotAspect.Gear : gear.Value;
        }

        public static bool HasContent(EquippableGroupDto outfit, SlotAspect scope)
        {
            if (outfit?.saved_auras == null)
            {
                return false;
            }

            foreach (Slot slot in SlotRegistry.SlotsFor(scope))
            {
                if (outfit.saved_auras.TryGetValue(SlotRegistry.Kebab(slot), out List<EquippableDto> list)
                    && list != null && list.Count > 0)
                {
                    return true;
                }
            }

            foreach (SlotAspect component in SlotRegistry.ComponentsOf(scope))
            {
                if (component == SlotAspect.PostFx && IsPostFxActive(PostFx(outfit)))
                {
                    return true;
                }
            }

            return false;
        }

        public static EquippableGroupDto ScopedTo(EquippableGroupDto outfit, SlotAspect scope)
        {
            if (outfit == null)
            {
                return null;
            }

            // A fresh dictionary with a list for every slot in scope: slots the outfit doesn't fill
            // come out empty rather than missing, so the payload is true to scope.
            var saved = new Dictionary<string, List<EquippableDto>>
            {
                ["category"] = new List<EquippableDto> { new EquippableDto { category = scope.ToString() } },
            };

            foreach (Slot slot in SlotRegistry.SlotsFor(scope))
            {
                string name = SlotRegistry.Kebab(slot);
                saved[name] = outfit.saved_auras != null && outfit.saved_auras.TryGetValue(name, out List<EquippableDto> list) && list != null
                    ? new List<EquippableDto>(list)
                    : new List<EquippableDto>();
            }

            PostFxSettingsDto postFx = PostFx(outfit);
            foreach (SlotAspect component in SlotRegistry.ComponentsOf(scope))
            {
                if (component == SlotAspect.PostFx && postFx != null)
                {
                    saved["postfx"] = new List<EquippableDto> { new EquippableDto { settings = postFx } };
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

        public static PostFxSettingsDto PostFx(EquippableGroupDto outfit)
        {
            if (outfit?.saved_auras == null)
            {
                return null;
            }

            if (!outfit.saved_auras.TryGetValue("postfx", out List<EquippableDto> list))
            {
                return null;
            }

            return list != null && list.Count > 0 ? list[0]?.settings : null;
        }

        /// <summary>
        /// Any effect switched on (intensity above zero). An all-zero block is the "cleared" marker;
        /// a null block reads as not set.
        /// </summary>
        public static bool IsPostFxActive(PostFxSettingsDto s)
        {
            return s != null && IsPostFxActive(s.color, s.bloom, s.distortion, s.vignette);
        }

        public static bool IsPostFxActive(ColorAdjustmentsState color, BloomState bloom, DistortionState distortion, VignetteState vignette)
        {
            return color.Intensity > 0f || bloom.Intensity > 0f || distortion.Intensity > 0f || vignette.Intensity > 0f;
        }
    }
}
