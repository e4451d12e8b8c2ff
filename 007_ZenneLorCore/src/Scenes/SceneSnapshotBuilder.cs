/*
 * Turns the equipment and post-effect stores into an EquippableGroupDto for saving, and reports
 * whether the live scene has any content. Build walks the slots SlotRegistry lists for an aspect
 * and reads each slot's equipped item ids by kebab key. For each item it reads the transform,
 * color overrides and hair occluder by slot key and subslot index, and packs them into an
 * adjustments DTO. When the aspect's components include PostFX, one extra "postfx" entry carries
 * the four post-effect settings. SaveSceneUseCase uses IsEmpty as its save gate and, like
 * SaveDraftUseCase, calls Build with SlotAspect.All for the draft copy.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.PostEffects;

namespace VelvoVo.ZenneLor.Core.Scenes;

/// <summary>
/// Assembles a full scene payload from live app state, in the JSON shape the
/// backend stores. Also carries the postFX snapshot
/// (color/bloom/distortion/vignette) under a "postfx" key when the aspect
/// includes post effects.
/// </summary>
public sealed class SceneSnapshotBuilder
{
    private readonly EquipmentStore _equipment;
    private readonly PostEffectsStore _postEffects;

    public SceneSnapshotBuilder(EquipmentStore equipment, PostEffectsStore postEffects)
    {
        _equipment = equipment;
        _postEffects = postEffects;
    }

    /// <summary>
    /// True when any Builder slot has an item equipped.
    /// </summary>
    public bool HasEquippedSlots()
    {
        // Returns at the first slot holding any item, so later slots are never read once content
        // is found.
        foreach (var slot in SlotRegistry.SlotsFor(SlotAspect.All))
        {
            if (_equipment.GetEquipped(SlotRegistry.Kebab(slot)).Count > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when nothing counts as scene content: no slot with an item
    /// equipped and no post effect actually applied.
    /// </summary>
    public bool IsEmpty()
    {
        // Post effects are checked only when no slot has an item, so a scene with no equipment but
        // active post-FX still counts as content.
        return !HasEquippedSlots()
            && !OutfitContentReader.IsPostFxActive(
                _postEffects.Color, _postEffects.Bloom, _postEffects.Distortion, _postEffects.Vignette);
    }

    public EquippableGroupDto Build(string name, string id, SlotAspect aspect)
    {
        // Keys are slot kebab names plus "category" and "postfx"; a slot with nothing equipped
        // still gets an empty list, so its key still appears in the payload.
        var slots = new Dictionary<string, List<EquippableDto>>();
        // The category marker the backend can filter scene lists by.
        slots["category"] = new List<EquippableDto>
        {
            new EquippableDto { category = aspect.ToString() },
        };

        foreach (var slot in SlotRegistry.SlotsFor(aspect))
        {
            var kebab = SlotRegistry.Kebab(slot);
            var items = _equipment.GetEquipped(kebab);
            var dtos = new List<EquippableDto>(items.Count);
            for (var i = 0; i < items.Count; i++)
            {
                // The loop index is also the subslot index, so the i-th equipped item is paired
                // with the i-th subslot's transform, colors and occluder.
                dtos.Add(BuildEquippable(kebab, i, items[i]));
            }

            slots[kebab] = dtos;
        }

        foreach (var component in SlotRegistry.ComponentsOf(aspect))
        {
            // Checking the aspect's components, not the aspect itself, lets any aspect that
            // includes PostFX carry it; the break writes the entry only once.
            if (component == SlotAspect.PostFX)
            {
                slots["postfx"] = new List<EquippableDto>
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

        // id stays null when building a new scene, because SaveSceneUseCase passes its existingId
        // straight through.
        return new EquippableGroupDto
        {
            id = id,
            name = name,
            type = aspect,
            saved_auras = slots,
        };
    }

    private EquippableDto BuildEquippable(string slotKey, int subslotIndex, string itemId)
    {
        return new EquippableDto
        {
            item_id = itemId,
            sku = null,
            adjustments = BuildAdjustments(
                _equipment.GetTransform(slotKey, subslotIndex),
                _equipment.GetColors(slotKey, subslotIndex),
                _equipment.GetHairOccluder(slotKey, subslotIndex)),
        };
    }

    private static SavedAdjustmentsDto BuildAdjustments(
        TransformDelta transform,
        System.Collections.Generic.IReadOnlyList<Rgba?> colorOverrides,
        HairOccluderSettingsDto hairOccluder)
    {
        var colors = new List<float[]>();
        for (var i = 0; i < colorOverrides.Count; i++)
        {
            var color = colorOverrides[i];
            // Each override becomes an R, G, B, A float array, one entry per index, so positions
            // keep lining up with the store's color list.
            colors.Add(color.HasValue
                ? new[] { color.Value.R, color.Value.G, color.Value.B, color.Value.A }
                : null); // null entries preserved — a null mask slot must survive a round trip
        }

        // Named per-field, never a loop.
        return new SavedAdjustmentsDto
        {
            xScale = transform.ScaleFactor.X,
            yScale = transform.ScaleFactor.Y,
            zScale = transform.ScaleFactor.Z,
            xRot = transform.RotationDegrees.X,
            yRot = transform.RotationDegrees.Y,
            zRot = transform.RotationDegrees.Z,
            xPos = PercentToMeters(transform.PositionPercent.X),
            yPos = PercentToMeters(transform.PositionPercent.Y),
            zPos = PercentToMeters(transform.PositionPercent.Z),
            xShoulders = PercentToMeters(transform.ShoulderPercent.X),
            yShoulders = PercentToMeters(transform.ShoulderPercent.Y),
            zShoulders = PercentToMeters(transform.ShoulderPercent.Z),
            colors = colors,
            hairOccluder = HairOccluderSettings.ToSaved(hairOccluder),
        };
    }

    private static float PercentToMeters(float percent)
    {
        // 50 percent gives half of MaxPositionOffsetMeters, -100 the full offset in the negative
        // direction, and 0 stays 0.
        return percent / 100f * TransformDelta.MaxPositionOffsetMeters;
    }
}
