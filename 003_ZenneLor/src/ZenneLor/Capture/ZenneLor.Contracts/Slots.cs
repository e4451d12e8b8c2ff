using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoVo.ZenneLor.Contracts.Slots;

// The slot taxonomy. One place names a slot, reads wire strings and drives the
// dynamic equip/wear builders, so the contract neither drifts nor repeats.

public enum Slot
{
    Hair, Hat, Mask, Neck, Shoulders, Armor, HandR, HandL, Eyes, Ears, BackLeft, Back, BackRight, Overcoat, Undershirt, FacialHair, Mouth, Wings, Background, Furniture, Weather, Foreground, Makeup, Spells, Auras, Features, Halo,
    BackLeftUp, BackUp, BackRightUp, WallFixtures
}


// A type that sorts worn gear by where it's worn (person, equipment, location,
// effects), plus the composites built from those.
public enum SlotAspect { All, Person, Equipment, Location, Environment, PostFX, Character, Set, Scene }


// The slot data, one place: which slots belong to which type (the primary first), and how
// a slot reads as text.
public static class SlotRegistry
{
    public const int MaxSubslots = 5;

    // Category rows that group several slots under one primary, per type.
    private static readonly IReadOnlyDictionary<SlotAspect, IReadOnlyList<IReadOnlyList<Slot>>> CategoryOverrides =
        new Dictionary<SlotAspect, IReadOnlyList<IReadOnlyList<Slot>>>
        {
            [SlotAspect.Person] = new IReadOnlyList<Slot>[]
            {
                new[] { Slot.Hair },
                new[] { Slot.FacialHair },
                new[] { Slot.Makeup },
                new[] { Slot.Ears, Slot.Features },
                new[] { Slot.Wings }
            },
            [SlotAspect.Equipment] = new IReadOnlyList<Slot>[]
            {
                new[] { Slot.Hat }, new[] { Slot.Mask }, new[] { Slot.Neck }, new[] { Slot.Shoulders }, new[] { Slot.Armor }, new[] { Slot.HandR }, new[] { Slot.HandL },
                new[] { Slot.Back, Slot.BackUp },
                new[] { Slot.BackLeft, Slot.BackLeftUp },
                new[] { Slot.BackRight, Slot.BackRightUp }
            }
        };

    // Each type and the slots it owns; the primary is first, so it leads its group
    public static readonly IReadOnlyDictionary<SlotAspect, IReadOnlyList<Slot>> ByAspect =
        new Dictionary<SlotAspect, IReadOnlyList<Slot>>
        {
            [SlotAspect.Person] = new[] { Slot.Hair, Slot.Features, Slot.Makeup, Slot.Ears, Slot.Wings, Slot.FacialHair },
            [SlotAspect.Equipment] = new[]
                { Slot.Hat, Slot.Mask, Slot.Neck, Slot.Shoulders, Slot.Armor, Slot.HandR, Slot.HandL,
                  Slot.Back, Slot.BackUp, Slot.BackLeft, Slot.BackRight, Slot.BackLeftUp, Slot.BackRightUp },
            [SlotAspect.Location] = new[] { Slot.Background, Slot.Furniture, Slot.Foreground, Slot.WallFixtures },
            [SlotAspect.Environment] = new[] { Slot.Weather, Slot.Spells, Slot.Auras, Slot.Halo }
        };

    // Category rows for an outfit card and editor grouping. A type without overrides
    // gets one row per slot; an unknown type gets none.
    public static IReadOnlyList<IReadOnlyList<Slot>> CategoriesFor(SlotAspect aspect) =>
        CategoryOverrides.TryGetValue(aspect, out var groups)
            ? groups
            : ByAspect.TryGetValue(aspect, out var slots)
                ? [.. slots.Select(static slot => (IReadOnlyList<Slot>)[slot])]
                : [];

    // The category row led by a primary; a slot leading no row stands alone
    public static IReadOnlyList<Slot> CategoryMembers(SlotAspect aspect, Slot primary)
    {
        foreach (var group in CategoriesFor(aspect))
            if (group.Count > 0 && group[0] == primary) return group;

        return [primary];
    }

    public static string CategoryDisplayName(SlotAspect aspect, Slot primary) =>
        aspect == SlotAspect.Person && primary == Slot.Makeup
            ? "Makeup and Tattoos"
            : DisplayName(primary);

    public static Slot PrimarySlotFor(SlotAspect aspect, Slot slot)
    {
        foreach (var group in CategoriesFor(aspect))
            foreach (var member in group)
                if (member == slot) return group[0];

        return slot;
    }

    // The slot types that together form an aspect; a component is its own single part
    public static IReadOnlyList<SlotAspect> ComponentsOf(SlotAspect aspect) => aspect switch
    {
        SlotAspect.All => [SlotAspect.Person, SlotAspect.Equipment, SlotAspect.Location, SlotAspect.Environment, SlotAspect.PostFX],
        SlotAspect.Character => [SlotAspect.Person, SlotAspect.Equipment],
        SlotAspect.Set => [SlotAspect.Location, SlotAspect.Environment],
        SlotAspect.Scene => [SlotAspect.Person, SlotAspect.Equipment, SlotAspect.Location, SlotAspect.Environment],
        _ => [aspect]
    };

    // Every slot an aspect covers — a composite (All, Character, Set, Scene) spans its components
    // instead of one half of them
    public static IReadOnlyList<Slot> SlotsFor(SlotAspect aspect)
    {
        var slots = new List<Slot>();
        foreach (var part in ComponentsOf(aspect))
            if (ByAspect.TryGetValue(part, out var members)) slots.AddRange(members);

        return slots;
    }

    // The aspect a set of gear items narrows to: one kind of slot, or both at once (Scene)
    public static SlotAspect? GearScope(bool person, bool equipment, bool location, bool environment)
    {
        bool gear = person || equipment, sites = location || environment;
        if (gear && sites) return SlotAspect.Scene;
        if (gear) return person && equipment ? SlotAspect.Character : person ? SlotAspect.Person : SlotAspect.Equipment;
        if (sites) return location && environment ? SlotAspect.Set : location ? SlotAspect.Location : SlotAspect.Environment;

        return null;
    }

    // The slot an item falls back to when it names none
    public static Slot DefaultFor(SlotAspect aspect) => ByAspect[aspect][0];

    // The wings key shares the back's cell; every other key is its own.
    public static string AnchorKey(string slotKey) =>
        slotKey == Kebab(Slot.Wings) ? Kebab(Slot.Back) : slotKey;

    public static string DisplayName(SlotAspect aspect) => aspect switch
    {
        SlotAspect.Person => "Person",
        SlotAspect.Equipment => "Equipment",
        SlotAspect.Location => "Location",
        SlotAspect.Environment => "Effects",
        _ => aspect.ToString()
    };

    // The slot a hyphenated key names (back-l, back-ru, wings, ...); null when
    // the key names no slot.
    public static Slot? FromKebab(string? kebab)
    {
        if (string.IsNullOrEmpty(kebab)) return null;
        foreach (Slot slot in Enum.GetValues(typeof(Slot)))
            if (Kebab(slot) == kebab) return slot;
        return null;
    }

    // The aspect partition (Person/Equipment/Location/Environment) a
    // slot lives in, composites excluded; null for a slot in no partition.
    public static SlotAspect? BaseAspectOf(Slot slot)
    {
        foreach (var base_ in ByAspect)
            foreach (var member in base_.Value)
                if (member == slot) return base_.Key;

        return null;
    }

    // The slot's hyphenated key — the one contract form every producer and consumer share
    public static string Kebab(Slot slot) => slot switch
    {
        Slot.Hair => "hair",
        Slot.Eyes => "eyes",
        Slot.Features => "features",
        Slot.Makeup => "makeup",
        Slot.Ears => "ears",
        Slot.FacialHair => "facial-hair",
        Slot.Mouth => "mouth",
        Slot.Wings => "wings",
        Slot.Hat => "hat",
        Slot.Mask => "mask",
        Slot.Neck => "neck",
        Slot.Shoulders => "shoulders",
        Slot.Armor => "armor",
        Slot.HandR => "hand-r",
        Slot.HandL => "hand-l",
        Slot.BackLeft => "back-l",
        Slot.Back => "back",
        Slot.BackRight => "back-r",
        Slot.BackLeftUp => "back-lu",
        Slot.BackUp => "back-u",
        Slot.BackRightUp => "back-ru",
        Slot.Overcoat => "overcoat",
        Slot.Undershirt => "undershirt",
        Slot.Background => "background",
        Slot.Furniture => "furniture",
        Slot.Foreground => "foreground",
        Slot.WallFixtures => "wall-fixtures",
        Slot.Weather => "weather",
        Slot.Spells => "spells",
        Slot.Auras => "auras",
        Slot.Halo => "halo",
        _ => slot.ToString().ToLowerInvariant()
    };

    public static string DisplayName(Slot slot) => slot switch
    {
        Slot.Hair => "Hair",
        Slot.Eyes => "Eyes",
        Slot.Features => "Features",
        Slot.Makeup => "Makeup",
        Slot.Ears => "Ears",
        Slot.FacialHair => "Facial Hair",
        Slot.Mouth => "Mouth",
        Slot.Wings => "Wings",
        Slot.Hat => "Hat",
        Slot.Mask => "Mask",
        Slot.Neck => "Neck",
        Slot.Shoulders => "Shoulders",
        Slot.Armor => "Armor",
        Slot.HandR => "Right Hand",
        Slot.HandL => "Left Hand",
        Slot.BackLeft => "Back Left",
        Slot.Back => "Back",
        Slot.BackRight => "Back Right",
        Slot.Overcoat => "Overcoat",
        Slot.Undershirt => "Undershirt",
        Slot.Background => "Background",
        Slot.Furniture => "Furniture",
        Slot.Foreground => "Foreground",
        Slot.WallFixtures => "Wall Fixtures",
        Slot.Weather => "Weather",
        Slot.Spells => "Spells",
        Slot.Auras => "Auras",
        Slot.Halo => "Halo",
        _ => slot.ToString()
    };

    // The stored slot codes and the slot each maps to; null for an unknown code.
    public static Slot? FromDbId(string dbSlotId) => dbSlotId switch
    {
        "HAT" => Slot.Hat,
        "HAR" => Slot.Hair,
        "LH" => Slot.HandL,
        "BS" => Slot.Back,
        "UA" => Slot.Undershirt,
        "SH" => Slot.Shoulders,
        "OC" => Slot.Overcoat,
        "MSK" => Slot.Mask,
        "ARM" => Slot.Armor,
        "BG" => Slot.Background,
        "FG" => Slot.Foreground,
        "RH" => Slot.HandR,
        "FEA" => Slot.Features,
        "MUP" => Slot.Makeup,
        "HALO" => Slot.Halo,
        "AUR" => Slot.Auras,
        "FCE" => Slot.Makeup,
        "FHA" => Slot.FacialHair,
        "BGFX" => Slot.Weather,
        "FGFX" => Slot.Foreground,
        "BL" => Slot.BackLeft,
        "BR" => Slot.BackRight,
        "BU" => Slot.BackUp,
        "BLU" => Slot.BackLeftUp,
        "BRU" => Slot.BackRightUp,
        "NCK" => Slot.Neck,
        "FH" => Slot.FacialHair,
        "WNG" => Slot.Wings,
        "WF" => Slot.WallFixtures,
        "FURN" => Slot.Furniture,
        _ => null
    };
}
