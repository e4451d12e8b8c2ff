/*
 * Holds the static copy helpers of CampaignStore and the Seed data it starts from. Each With
 * helper builds a new DTO in which one or a few fields are replaced and every other field is
 * copied from the source, so a change yields a fresh object instead of altering the stored one.
 * Lists that are not replaced are carried over as the same reference, so old and new objects share
 * them. When an encounter's effect list is swapped, ClearIndexAfter works out its new cleared
 * count. Seed builds a new graph of sample campaigns on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Campaign;

namespace VelvoVo.ZenneLor.Core.Campaign
{
    public sealed partial class CampaignStore
    {
        // Immutable-with copies: the lists inside stored DTOs are never mutated in place.
        private static CampaignSummaryDto WithName(CampaignSummaryDto c, string name)
            => new CampaignSummaryDto
            {
                id = c.id,
                name = name,
                icon_url = c.icon_url,
                notes = c.notes,
                characters = c.characters,
                locations = c.locations,
                encounters = c.encounters,
                post_fx = c.post_fx,
                chapters = c.chapters
            };

        /// <summary>
        /// Replaces only notes; the id and every list are carried over unchanged, so the result
        /// still points at the same characters, locations, encounters, effects and chapters as the
        /// source.
        /// </summary>
        private static CampaignSummaryDto WithNotes(CampaignSummaryDto c, string notes)
            => new CampaignSummaryDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                notes = notes,
                characters = c.characters,
                locations = c.locations,
                encounters = c.encounters,
                post_fx = c.post_fx,
                chapters = c.chapters
            };

        /// <summary>
        /// Swaps the whole chapter list in one step; callers pass a complete new list, and
        /// encounters are not checked against it here, so any chapter_id they hold stays as it was.
        /// </summary>
        private static CampaignSummaryDto WithChapters(
            CampaignSummaryDto c, IReadOnlyList<ChapterDto> chapters)
            => new CampaignSummaryDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                notes = c.notes,
                characters = c.characters,
                locations = c.locations,
                encounters = c.encounters,
                post_fx = c.post_fx,
                chapters = chapters
            };

        /// <summary>
        /// Takes name, description and notes together, so a caller editing one of them must pass
        /// the current values of the other two.
        /// </summary>
        private static ChapterDto WithChapterDetails(
            ChapterDto c, string name, string description, string notes)
            => new ChapterDto
            {
                id = c.id,
                name = name,
                description = description,
                notes = notes
            };

        /// <summary>
        /// Replaces the encounter's cast and keeps the same chapter_id, stage set, effects and
        /// clear index.
        /// </summary>
        private static EncounterDto WithEncounterCharacters(
            EncounterDto e, IReadOnlyList<CampaignCharacterDto> characters)
            => new EncounterDto
            {
                id = e.id,
                name = e.name,
                chapter_id = e.chapter_id,
                description = e.description,
                notes = e.notes,
                default_quickload = e.default_quickload,
                characters = characters,
                stage_set = e.stage_set,
                post_fx = e.post_fx,
                post_fx_clear_index = e.post_fx_clear_index
            };

        /// <summary>
        /// Replaces the stage set; characters and post_fx_clear_index are carried over as they are.
        /// </summary>
        private static EncounterDto WithEncounterStageSet(
            EncounterDto e, IReadOnlyList<CampaignLocationDto> stageSet)
            => new EncounterDto
            {
                id = e.id,
                name = e.name,
                chapter_id = e.chapter_id,
                description = e.description,
                notes = e.notes,
                default_quickload = e.default_quickload,
                characters = e.characters,
                stage_set = stageSet,
                post_fx = e.post_fx,
                post_fx_clear_index = e.post_fx_clear_index
            };

        /// <summary>
        /// This overload recomputes the clear index from the old and new effect lists. Use the
        /// three-argument overload below when the caller already knows the index it wants, for
        /// example null to reset it.
        /// </summary>
        private static EncounterDto WithEncounterPostFx(
            EncounterDto e, IReadOnlyList<CampaignPostFxDto> postFx)
            => WithEncounterPostFx(e, postFx, ClearIndexAfter(e, postFx));

        /// <summary>
        /// Sets post_fx and post_fx_clear_index exactly as passed, with no check that the index
        /// fits within the new list's length.
        /// </summary>
        private static EncounterDto WithEncounterPostFx(
            EncounterDto e, IReadOnlyList<CampaignPostFxDto> postFx, int? clearIndex)
            => new EncounterDto
            {
                id = e.id,
                name = e.name,
                chapter_id = e.chapter_id,
                description = e.description,
                notes = e.notes,
                default_quickload = e.default_quickload,
                characters = e.characters,
                stage_set = e.stage_set,
                post_fx = postFx,
                post_fx_clear_index = clearIndex
            };

        /// <summary>
        /// The clear index counts how many of the first effects in the list are cleared. This keeps
        /// that count pointing at the same effects by id after the list changes. Example: old list
        /// A,B,C with index 2 gives the kept ids {A,B}. A new list B,C,D holds only B, so the
        /// result is 1, whatever position B now has.
        /// </summary>
        private static int? ClearIndexAfter(EncounterDto e, IReadOnlyList<CampaignPostFxDto> postFx)
        {
            // If there is no index, no old list or no new list, nothing can be matched, so the old
            // index (possibly null) is returned unchanged.
            if (e.post_fx_clear_index == null || e.post_fx == null || postFx == null)
                return e.post_fx_clear_index;
            // How many of the FIRST clear_index effect ids still exist → cleared count.
            var keptIds = new HashSet<string>();
            // Stops at the old list's length as well, so an index larger than the list only covers
            // the ids that exist. An index of zero or less adds nothing, and the result is then 0.
            for (int i = 0; i < e.post_fx_clear_index.Value && i < e.post_fx.Count; i++)
                keptIds.Add(e.post_fx[i].id);
            int count = 0;
            foreach (var fx in postFx)
                if (keptIds.Contains(fx.id)) count++;
            return count;
        }

        /// <summary>
        /// Replaces id and name together; everything else, including the cast and effects, is
        /// carried over to the new identity.
        /// </summary>
        private static EncounterDto WithEncounterIdentity(EncounterDto e, string id, string name)
            => new EncounterDto
            {
                id = id,
                name = name,
                chapter_id = e.chapter_id,
                description = e.description,
                notes = e.notes,
                default_quickload = e.default_quickload,
                characters = e.characters,
                stage_set = e.stage_set,
                post_fx = e.post_fx,
                post_fx_clear_index = e.post_fx_clear_index
            };

        /// <summary>
        /// Moves the encounter to another chapter by setting chapter_id; no check is made here that
        /// the chapter exists in the campaign.
        /// </summary>
        private static EncounterDto WithEncounterChapter(EncounterDto e, string chapterId)
            => new EncounterDto
            {
                id = e.id,
                name = e.name,
                chapter_id = chapterId,
                description = e.description,
                notes = e.notes,
                default_quickload = e.default_quickload,
                characters = e.characters,
                stage_set = e.stage_set,
                post_fx = e.post_fx,
                post_fx_clear_index = e.post_fx_clear_index
            };

        /// <summary>
        /// Changes only the name by passing the current description and notes through to
        /// WithEncounterDetails.
        /// </summary>
        private static EncounterDto WithEncounterName(EncounterDto e, string name)
            => WithEncounterDetails(e, name, e.description, e.notes);

        private static EncounterDto WithEncounterDetails(
            EncounterDto e, string name, string description, string notes)
            => new EncounterDto
            {
                id = e.id,
                name = name,
                chapter_id = e.chapter_id,
                description = description,
                notes = notes,
                default_quickload = e.default_quickload,
                characters = e.characters,
                stage_set = e.stage_set,
                post_fx = e.post_fx,
                post_fx_clear_index = e.post_fx_clear_index
            };

        /// <summary>
        /// The person parts list is replaced, while equipment, preset and icon are kept from the
        /// source character.
        /// </summary>
        private static CampaignCharacterDto WithCharacterPerson(
            CampaignCharacterDto c, IReadOnlyList<CampaignItemDto> person)
            => new CampaignCharacterDto { id = c.id, name = c.name, icon_url = c.icon_url, person = person, equipment = c.equipment, preset = c.preset };

        /// <summary>
        /// Equipment is replaced; the person list and preset are the same references as in the
        /// source.
        /// </summary>
        private static CampaignCharacterDto WithCharacterEquipment(
            CampaignCharacterDto c, IReadOnlyList<CampaignItemDto> equipment)
            => new CampaignCharacterDto { id = c.id, name = c.name, icon_url = c.icon_url, person = c.person, equipment = equipment, preset = c.preset };

        /// <summary>
        /// Renames the character, keeping its id, so lookups by id still find it.
        /// </summary>
        private static CampaignCharacterDto WithCharacterName(CampaignCharacterDto c, string name)
            => new CampaignCharacterDto { id = c.id, name = name, icon_url = c.icon_url, person = c.person, equipment = c.equipment, preset = c.preset };

        /// <summary>
        /// The location pieces list is replaced; effects and preset are kept as they were.
        /// </summary>
        private static CampaignLocationDto WithLocationPieces(
            CampaignLocationDto l, IReadOnlyList<CampaignItemDto> location)
            => new CampaignLocationDto { id = l.id, name = l.name, icon_url = l.icon_url, location = location, effects = l.effects, preset = l.preset };

        /// <summary>
        /// Replaces the location's effects list and leaves its pieces untouched.
        /// </summary>
        private static CampaignLocationDto WithLocationEffects(
            CampaignLocationDto l, IReadOnlyList<CampaignItemDto> effects)
            => new CampaignLocationDto { id = l.id, name = l.name, icon_url = l.icon_url, location = l.location, effects = effects, preset = l.preset };

        /// <summary>
        /// Renames the location; its id and lists stay the same.
        /// </summary>
        private static CampaignLocationDto WithLocationName(CampaignLocationDto l, string name)
            => new CampaignLocationDto { id = l.id, name = name, icon_url = l.icon_url, location = l.location, effects = l.effects, preset = l.preset };

        /// <summary>
        /// Each call builds new objects. Within one result, the same character and location
        /// instances appear both in the campaign's lists and in its encounters.
        /// </summary>
        private static List<CampaignSummaryDto> Seed()
        {
            // Character 1 has one person part and two equipment items; the other characters each
            // have one of each.
            var c1 = new CampaignCharacterDto
            {
                id = "char-1",
                name = "Character 1",
                person = new List<CampaignItemDto> { new CampaignItemDto { id = "char-1-p1", name = "Body" } },
                equipment = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "char-1-e1", name = "Sword" },
                    new CampaignItemDto { id = "char-1-e2", name = "Shield" }
                }
            };
            var c2 = new CampaignCharacterDto
            {
                id = "char-2",
                name = "Character 2",
                person = new List<CampaignItemDto> { new CampaignItemDto { id = "char-2-p1", name = "Body" } },
                equipment = new List<CampaignItemDto> { new CampaignItemDto { id = "char-2-e1", name = "Staff" } }
            };
            var c3 = new CampaignCharacterDto
            {
                id = "char-3",
                name = "Character 3",
                person = new List<CampaignItemDto> { new CampaignItemDto { id = "char-3-p1", name = "Body" } },
                equipment = new List<CampaignItemDto> { new CampaignItemDto { id = "char-3-e1", name = "Bow" } }
            };

            // Stage Set 1 is the only seeded location with two effects.
            var s1 = new CampaignLocationDto
            {
                id = "set-1",
                name = "Stage Set 1",
                location = new List<CampaignItemDto> { new CampaignItemDto { id = "set-1-l1", name = "Backdrop" } },
                effects = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "set-1-fx1", name = "Fog" },
                    new CampaignItemDto { id = "set-1-fx2", name = "Torchlight" }
                }
            };
            var s2 = new CampaignLocationDto
            {
                id = "set-2",
                name = "Stage Set 2",
                location = new List<CampaignItemDto> { new CampaignItemDto { id = "set-2-l1", name = "Backdrop" } },
                effects = new List<CampaignItemDto> { new CampaignItemDto { id = "set-2-fx1", name = "Rain" } }
            };
            // Set 3 is listed in campaign-01 but placed in no encounter.
            var s3 = new CampaignLocationDto
            {
                id = "set-3",
                name = "Stage Set 3",
                location = new List<CampaignItemDto> { new CampaignItemDto { id = "set-3-l1", name = "Backdrop" } },
                effects = new List<CampaignItemDto> { new CampaignItemDto { id = "set-3-fx1", name = "Mist" } }
            };

            // Both encounters start with an empty effect list and no clear index, so
            // ClearIndexAfter returns null for them until an index is set.
            var e1 = new EncounterDto
            {
                id = "enc-01",
                name = "Encounter 01",
                characters = new List<CampaignCharacterDto> { c1, c2 },
                stage_set = new List<CampaignLocationDto> { s1 },
                post_fx = Array.Empty<CampaignPostFxDto>()
            };
            var e2 = new EncounterDto
            {
                id = "enc-02",
                name = "Encounter 02",
                characters = new List<CampaignCharacterDto> { c3 },
                stage_set = new List<CampaignLocationDto> { s2 },
                post_fx = Array.Empty<CampaignPostFxDto>()
            };

            // Only the first campaign effect has settings; its values are plain label and text
            // pairs.
            var fx1 = new CampaignPostFxDto
            {
                id = "campaign-01-pfx1",
                name = "PostFX 1",
                settings = new List<CampaignPostFxSettingDto>
                {
                    new CampaignPostFxSettingDto { label = "Bloom",      value = "Intensity 4.2" },
                    new CampaignPostFxSettingDto { label = "Distortion", value = "Intensity 0.6" },
                    new CampaignPostFxSettingDto { label = "Vignette",   value = "Intensity 0.35" }
                }
            };
            // PostFX 2 and 3 have empty settings arrays rather than null.
            var fx2 = new CampaignPostFxDto
            {
                id = "campaign-01-pfx2",
                name = "PostFX 2",
                settings = Array.Empty<CampaignPostFxSettingDto>()
            };
            var fx3 = new CampaignPostFxDto
            {
                id = "campaign-01-pfx3",
                name = "PostFX 3",
                settings = Array.Empty<CampaignPostFxSettingDto>()
            };

            // Chapters, notes and icon_url are not set here, so they keep their defaults.
            var c01 = new CampaignSummaryDto
            {
                id = "campaign-01",
                name = "Campaign 01",
                characters = new List<CampaignCharacterDto> { c1, c2, c3 },
                locations = new List<CampaignLocationDto> { s1, s2, s3 },
                encounters = new List<EncounterDto> { e1, e2 },
                post_fx = new List<CampaignPostFxDto> { fx1, fx2, fx3 }
            };
            // The second campaign starts with empty lists rather than null lists.
            var c02 = new CampaignSummaryDto
            {
                id = "campaign-02",
                name = "Campaign 02",
                characters = new List<CampaignCharacterDto>(),
                locations = new List<CampaignLocationDto>(),
                encounters = new List<EncounterDto>(),
                post_fx = new List<CampaignPostFxDto>()
            };

            // Campaign-01 comes before campaign-02.
            return new List<CampaignSummaryDto> { c01, c02 };
        }
    }
}
