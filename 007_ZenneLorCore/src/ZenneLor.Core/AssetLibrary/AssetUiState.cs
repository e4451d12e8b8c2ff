/*
 * Turns an item category name into the slot it fills through one static table that ignores letter
 * case; a null or unlisted name gives a null slot instead of throwing.
 */
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

/// <summary>
/// Which slot an item category belongs to. A category not listed here maps to nothing.
/// </summary>
public static class AssetCategories
{
    /// <summary>
    /// The null check comes first because a Dictionary lookup throws on a null key; "HATS" finds
    /// Slot.Hat, while "hat" returns null.
    /// </summary>
    public static Slot? SlotOf(string category) => category is not null && SlotsByCategory.TryGetValue(category, out var slot) ? slot : null;

    /// <summary>
    /// Several categories share a slot, as armor and mannequin both give Slot.Body; keys match
    /// whole, so "facial hair" needs its space.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Slot> SlotsByCategory = new Dictionary<string, Slot>(StringComparer.OrdinalIgnoreCase)
    {
        ["armor"] = Slot.Body,
        ["mannequin"] = Slot.Body,
        ["hats"] = Slot.Hat,
        ["masks"] = Slot.Mask,
        ["shoulders"] = Slot.Cape,
        ["shields"] = Slot.OffHand,
        ["weapons"] = Slot.MainHand,
        ["items"] = Slot.MainHand,
        ["scabbard"] = Slot.WeaponBack,
        ["hair"] = Slot.Hair,
        ["facial hair"] = Slot.Beard,
        ["features"] = Slot.Face,
        ["makeup"] = Slot.FaceDetail1,
        ["tattoos"] = Slot.FaceDetail1,
        ["backgrounds"] = Slot.RenderedBackground,
        ["effects"] = Slot.Effect,
        ["auras"] = Slot.Aura,
        ["weatherfx"] = Slot.Weather,
    };
}
