/*
 * Reads EquipmentStore and PostEffectsStore at call time, both for the emptiness check and to
 * build snapshots. Build writes a "category" entry naming the aspect, one list per slot of that
 * aspect keyed by the slot's kebab key, and a single "postfx" entry when the aspect has a PostFX
 * component. Each equipped item becomes an EquippableDto whose adjustments convert the store's
 * transform and color overrides into the saved format.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;

namespace VelvoVo.ZenneLor.Core.Scenes
{
    /// <summary>
    /// Builds the save payload -- an <see cref="EquippableGroupDto"/> from the live equipment and post
    /// fx stores. Used by explicit save, by draft autosave, and to check whether a scene is empty.
    /// </summary>
    public sealed class SceneSnapshotBuilder
    {
        readonly EquipmentStore _equipment;
        readonly PostEffectsStore _postEffects;

        public SceneSnapshotBuilder(EquipmentStore equipment, PostEffectsStore postEffects)
        {
            _equipment = equipment;
            _postEffects = postEffects;
        }

        public bool HasEquippedSlots()
        {
            // Only Scene-aspect slots are checked, regardless of the aspect a later Build uses. It
            // returns on the first slot that holds any item.
            foreach (var slot in SlotRegistry.SlotsFor(SlotAspect.Scene))
            {
                if (_equipment.GetEquipped(SlotRegistry.Kebab(slot)).Count > 0)
                    return true;
            }
            return false;
        }

        public bool IsEmpty()
        {
            // The scene is empty only if no Scene slot holds an item and OutfitContentReader
            // reports post-fx inactive for the current four states.
            return !HasEquippedSlots()
                && !OutfitContentReader.IsPostFxActive(
                    _postEffects.Color, _postEffects.Bloom, _postEffects.Distortion, _postEffects.Vignette);
        }

        public EquippableGroupDto Build(string name, string id, SlotAspect aspect)
        {
            // The aspect name is saved as a one-item list; for example, Avatar gives category
            // "Avatar".
            var saved = new Dictionary<string, List<EquippableDto>>
            {
                ["category"] = new List<EquippableDto> { new EquippableDto { category = aspect.ToString() } },
            };

            foreach (var slot in SlotRegistry.SlotsFor(aspect))
            {
                var kebab = SlotRegistry.Kebab(slot);
                var equipped = _equipment.GetEquipped(kebab);
                // A slot with nothing equipped still gets an empty list, so every slot of the
                // aspect appears as a key.
                var items = new List<EquippableDto>(equipped.Count);
                for (int i = 0; i < equipped.Count; i++)
                {
                    // i is the subslot index, used to fetch that subslot's transform and colors.
                    items.Add(BuildEquippable(kebab, i, equipped[i]));
                }
                saved[kebab] = items;
            }

            foreach (var component in SlotRegistry.ComponentsOf(aspect))
            {
                // Only a PostFX component adds an entry, and the break writes it once even if more
                // components follow.
                if (component == SlotAspect.PostFX)
                {
                    saved["postfx"] = new List<EquippableDto>
                    {
                        new EquippableDto
                        {
                            settings = new PostFxSettingsDto
                            {
                                color = _postEffects.Color,
                                bloom = _postEffects.Bloom,
                                distortion = _postEffects.Distortion,
                                vignette = _postEffects.Vignette,
                            },
                        },
                    };
                    break;
                }
            }

            return new EquippableGroupDto
            {
                id = id,
                name = name,
                type = aspect,
                saved_auras = saved,
            };
        }

        EquippableDto BuildEquippable(string slotKey, int subslotIndex, string itemId)
        {
            return new EquippableDto
            {
                item_id = itemId,
                sku = null,
                adjustments = BuildAdjustments(
                    _equipment.GetTransform(slotKey, subslotIndex),
                    _equipment.GetColors(slotKey, subslotIndex)),
            };
        }

        static SavedAdjustmentsDto BuildAdjustments(
            VelvoVo.ZenneLor.Contracts.Equipment.TransformDelta transform,
            IReadOnlyList<VelvoVo.ZenneLor.Contracts.Equipment.Rgba?> colorOverrides)
        {
            // Null entries stay null; JSON null is "unset" in the saved format, unlike the
            // Rgba C# type which has no null representation.
            var colors = new List<float[]>();
            // One entry per override, in order. For example, overrides [opaque red, unset] become
            // [[1,0,0,1], null].
            for (int i = 0; i < colorOverrides.Count; i++)
            {
                var rgba = colorOverrides[i];
                colors.Add(rgba.HasValue
                    ? new[] { rgba.Value.R, rgba.Value.G, rgba.Value.B, rgba.Value.A }
                    : null);
            }

            // Rotation is copied through unchanged; scale and position go through the helpers
            // below.
            return new SavedAdjustmentsDto
            {
                xScale = ScaleFactorToMultiplier(transform.ScaleFactor.X),
                yScale = ScaleFactorToMultiplier(transform.ScaleFactor.Y),
                zScale = ScaleFactorToMultiplier(transform.ScaleFactor.Z),
                xRot = transform.RotationDegrees.X,
                yRot = transform.RotationDegrees.Y,
                zRot = transform.RotationDegrees.Z,
                xPos = PercentToMeters(transform.PositionPercent.X),
                yPos = PercentToMeters(transform.PositionPercent.Y),
                zPos = PercentToMeters(transform.PositionPercent.Z),
                colors = colors,
            };
        }

        static float ScaleFactorToMultiplier(float scaleFactor)
        {
            // Values at or beyond ±1 map to multipliers, so 2 gives 2 and -2 gives 0.5. Anything
            // strictly between -1 and 1 gives 1.
            if (scaleFactor >= 1f) return scaleFactor;
            if (scaleFactor <= -1f) return 1f / Math.Abs(scaleFactor);
            return 1f;
        }

        static float PercentToMeters(float percent)
        {
            // Divides by 100 and then multiplies by 100, so the result equals the input up to
            // float rounding; for example, 25 stays 25.
            return percent / 100f * 100f;
        }
    }
}
