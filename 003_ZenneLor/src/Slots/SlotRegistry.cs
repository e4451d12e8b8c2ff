using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Slots
{
    // Single source of truth for the per-aspect slot lists (aspect → its slots),
    // the slots' keys and display names, and the catalogue's slot ids.
    public static class SlotRegistry
    {
        public const int MaxSubslots = 5;

        // Categories grouped differently from CategoriesFor's one-per-category
        // layout: ears share a selector with features, and each back slot shares
        // one with its upper mount.
        private static readonly IReadOnlyDictionary<SlotAspect, IReadOnlyList<IReadOnlyList<Slot>>> CategoryOverrides =
            new Dictionary<SlotAspect, IReadOnlyList<IReadOnlyList<Slot>>>
            {
                [SlotAspect.Person] = new IReadOnlyList<Slot>[]
                {
                    new[] { Slot.Hair }, new[] { Slot.FacialHair }, new[] { Slot.Makeup },
                    new[] { Slot.Ears, Slot.Features },
                    new[] { Slot.Wings },
                },
                [SlotAspect.Equipment] = new IReadOnlyList<Slot>[]
                {
                    new[] { Slot.Hat }, new[] { Slot.Mask }, new[] { Slot.Neck },
                    new[] { Slot.Shoulders }, new[] { Slot.Armor }, new[] { Slot.HandR },
                    new[] { Slot.HandL }, new[] { Slot.Back, Slot.BackUp },
                    new[] { Slot.BackLeft, Slot.BackLeftUp }, new[] { Slot.BackRight, Slot.BackRightUp },
                },
            };

        public static IReadOnlyList<IReadOnlyList<Slot>> CategoriesFor(SlotAspect aspect)
        {
            if (CategoryOverrides.TryGetValue(aspect, out var grouped))
            {
                return grouped;
            }

            var groups = new List<IReadOnlyList<Slot>>();
            if (ByAspect.TryGetValue(aspect, out var slots))
            {
                foreach (var slot in slots)
                {
                    groups.Add(new[] { slot });
                }
            }

            return groups;
        }

        // The members sharing one category's selector — a single-member list for
        // one-per-category layouts, the overridden group for grouped ones.
        public static IReadOnlyList<Slot> CategoryMembers(SlotAspect aspect, Slot primary)
        {
            foreach (var group in CategoriesFor(aspect))
            {
                if (group.Count > 0 && group[0] == primary)
                {
                    return group;
                }
            }

            return new[] { primary };
        }

        public static string CategoryDisplayName(SlotAspect aspect, Slot primary)
        {
            if (aspect == SlotAspect.Person && primary == Slot.Makeup)
            {
                return "Makeup and Tattoos";
            }

            return DisplayName(primary);
        }

        // The category whose slot list contains this slot — its primary. The slot
        // itself when no category of the aspect contains it.
        public static Slot PrimarySlotFor(SlotAspect aspect, Slot slot)
        {
            foreach (var group in CategoriesFor(aspect))
            {
                foreach (var member in group)
                {
                    if (member == slot)
                    {
                        return group[0];
                    }
                }
            }

            return slot;
        }

        // The aspects a composite aspect is made of. All spans every group plus
        // post-FX; Character pairs person and equipment, Set pairs location and
        // environment, and Scene spans both pairs.
        public static IReadOnlyList<SlotAspect> ComponentsOf(SlotAspect aspect) => aspect switch
        {
            SlotAspect.All => new[]
            {
                SlotAspect.Person, SlotAspect.Equipment, SlotAspect.Location,
                SlotAspect.Environment, SlotAspect.PostFX,
            },
            SlotAspect.Character => new[] { SlotAspect.Person, SlotAspect.Equipment },
            SlotAspect.Set => new[] { SlotAspect.Location, SlotAspect.Environment },
            SlotAspect.Scene => new[] { SlotAspect.Person, SlotAspect.Equipment, SlotAspect.Location, SlotAspect.Environment },
            _ => new[] { aspect },
        };

        // Every slot of an aspect, flattened over its components.
        public static IReadOnlyList<Slot> SlotsFor(SlotAspect aspect)
        {
            var slots = new List<Slot>();
            foreach (var component in ComponentsOf(aspect))
            {
                if (ByAspect.TryGetValue(component, out var members))
                {
                    slots.AddRange(members);
                }
            }

            return slots;
        }

        // Collapses a requested gear filter to Scene when it spans both the person and
        // the scene, to Character / Set when both groups of one side were requested,
        // to the single aspect when only one was requested, and null (no server
        // filter) when nothing was requested.
        public static SlotAspect? GearScope(bool person, bool equipment, bool location, bool environment)
        {
            var wantsPerson = person || equipment;
            var wantsScene = location || environment;

            if (wantsPerson && wantsScene)
            {
                return SlotAspect.Scene;
            }

            if (wantsPerson)
            {
                return person && equipment ? SlotAspect.Character
                    : person ? SlotAspect.Person : SlotAspect.Equipment;
            }

            if (wantsScene)
            {
                return location && environment ? SlotAspect.Set : location ? SlotAspect.Location : SlotAspect.Environment;
            }

            return null;
        }

        public static Slot DefaultFor(SlotAspect aspect) => ByAspect[aspect][0];

        // The slot key a shared anchor is kept under: wings share the back
        // anchor, so their key resolves to Back.
        public static string AnchorKey(string slotKey) =>
            slotKey == Kebab(Slot.Wings) ? Kebab(Slot.Back) : slotKey;

        public static string DisplayName(SlotAspect aspect) => aspect switch
        {
            SlotAspect.Person => "Person",
            SlotAspect.Equipment => "Equipment",
            SlotAspect.Location => "Location",
            SlotAspect.Environment => "Effects",
            _ => aspect.ToString(),
        };

        public static Slot? FromKebab(string kebab)
        {
            if (string.IsNullOrEmpty(kebab))
            {
                return null;
            }

            foreach (Slot slot in Enum.GetValues(typeof(Slot)))
            {
                if (Kebab(slot) == kebab)
                {
                    return slot;
                }
            }

            return null;
        }

        // The base aspect a slot belongs to in ByAspect, or null when it is in none.
        public static SlotAspect? BaseAspectOf(Slot slot)
        {
            foreach (var entry in ByAspect)
            {
                foreach (var member in entry.Value)
                {
                    if (member == slot)
                    {
                        return entry.Key;
                    }
                }
            }

            return null;
        }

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
            _ => slot.ToString().ToLowerInvariant(),
        };

        // The slot's human-facing heading; the hands read as Weapon and Shield,
        // the rest spell out the enum name.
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
            Slot.HandR => "Weapon",
            Slot.HandL => "Shield",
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
            _ => slot.ToString(),
        };

        // Maps a catalogue slot id onto its slot; unknown ids give null.
        public static Slot? FromDbId(string dbSlotId)
        {
            switch (dbSlotId)
            {
                case "HAT": return Slot.Hat;
                case "HAR": return Slot.Hair;
                case "LH": return Slot.HandL;
                case "BS": return Slot.Back;
                case "UA": return Slot.Undershirt;
                case "SH": return Slot.Shoulders;
                case "OC": return Slot.Overcoat;
                case "MSK": return Slot.Mask;
                case "ARM": return Slot.Armor;
                case "BG": return Slot.Background;
                case "FG": return Slot.Foreground;
                case "RH": return Slot.HandR;
                case "FEA": return Slot.Features;
                case "MUP": return Slot.Makeup;
                case "HALO": return Slot.Halo;
                case "AUR": return Slot.Auras;
                case "FCE": return Slot.Makeup;
                case "FHA": return Slot.FacialHair;
                case "BGFX": return Slot.Weather;
                case "FGFX": return Slot.Foreground;
                case "BL": return Slot.BackLeft;
                case "BR": return Slot.BackRight;
                case "BU": return Slot.BackUp;
                case "BLU": return Slot.BackLeftUp;
                case "BRU": return Slot.BackRightUp;
                case "NCK": return Slot.Neck;
                case "FH": return Slot.FacialHair;
                default: return null;
            }
        }

        // All slots belonging to each base aspect.
        public static readonly IReadOnlyDictionary<SlotAspect, IReadOnlyList<Slot>> ByAspect =
            new Dictionary<SlotAspect, IReadOnlyList<Slot>>
            {
                [SlotAspect.Person] = new[] { Slot.Hair, Slot.Features, Slot.Makeup, Slot.Ears, Slot.Wings, Slot.FacialHair },
                [SlotAspect.Equipment] = new[] { Slot.Hat, Slot.Mask, Slot.Neck, Slot.Shoulders, Slot.Armor, Slot.HandR, Slot.HandL, Slot.Back, Slot.BackUp, Slot.BackLeft, Slot.BackRight, Slot.BackLeftUp, Slot.BackRightUp },
                [SlotAspect.Location] = new[] { Slot.Background, Slot.Furniture, Slot.Foreground, Slot.WallFixtures },
                [SlotAspect.Environment] = new[] { Slot.Weather, Slot.Spells, Slot.Auras, Slot.Halo },
            };
    }
}
