using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Outfits;
using Newtonsoft.Json;

namespace VelvoVo.ZenneLor.Core.Campaign
{
    /// <summary>
    /// Single-object campaign persistence: one JSON file that the engine
    /// bundles into the AR bridge. Owns the wire shape (snake_case
    /// fields, no envelope) AND the editor mutations.
    ///
    /// Mutations are copy-on-write: each one reads the file, applies the
    /// change to a copy, and rewrites the whole object. The editor only
    /// authors equipment, locations, encounters and slot layout.
    /// </summary>
    public sealed partial class CampaignStore
    {
        /// <summary>Full campaign; locals.zones is authored by the engine and passes through untouched.</summary>
        public static CampaignSummaryDto Load(string path)
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            return JsonConvert.DeserializeObject<CampaignSummaryDto>(json);
        }

        public static void Save(string path, CampaignSummaryDto camp)
        {
            string json = JsonConvert.SerializeObject(camp, Formatting.Indented);
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        // --- mutations (copy-on-write) ------------------------------------

        public static CampaignSummaryDto AddCharacter(string path)
        {
            CampaignSummaryDto campaign = Load(path);
            CampaignSummaryDto updated = WithCharacters(campaign, Append(campaign.characters,
                NewCharacter(string.Format("Character {0}",
                    NextSectionNumber(campaign.characters, c => c.name, "Character")))));
            Save(path, updated);
            return updated;
        }

        /// <summary>
        /// Adds a character to an encounter only; the new one lands in this
        /// encounter alone. An unspecified default type, not templated.
        /// </summary>
        public static CampaignSummaryDto AddCharacterToEncounter(
            string path, string encounterId)
        {
            CampaignSummaryDto campaign = Load(path);
            EncounterDto enc = FindById(campaign.encounters, encounterId,
                e => e.id);
            if (enc == null)
                return campaign;

            CampaignCharacterDto next = NewCharacter(
                string.Format("Character {0}", NextSectionNumber(enc.characters, c => c.name,
                    "Character")));
            CampaignSummaryDto updated = WithEncounters(campaign, MapById(
                campaign.encounters, encounterId, e => e.id,
                e => WithEncounterCharacters(e, Append(e.characters, next))));
            Save(path, updated);
            return updated;
        }

        /// <summary>
        /// Updates a character in place: name, icon, and person/equipment/
        /// preset lists. Null name, icon and preset keep their current value;
        /// the person and equipment lists are replaced.
        /// </summary>
        public static CampaignSummaryDto UpdateCharacter(
            string path, string characterId,
            string name, string iconUrl,
            List<CampaignItemDto> person, List<CampaignItemDto> equipment,
            EquippableGroupDto preset)
        {
            CampaignSummaryDto campaign = Load(path);
            string trimmed = name == null ? null : name.Trim();
            CampaignSummaryDto withCharacters = WithCharacters(campaign, MapById(
                campaign.characters, characterId, c => c.id,
                c => new CampaignCharacterDto
                {
                    id = c.id,
                    name = trimmed ?? c.name,
                    icon_url = iconUrl ?? c.icon_url,
                    person = person,
                    equipment = equipment,
                    preset = preset ?? c.preset
                }));
            CampaignSummaryDto updated = WithEncounters(withCharacters,
                MapEncounters(withCharacters.encounters, enc => WithEncounterCharacters(enc,
                    MapById(enc.characters, characterId, c => c.id, c => new CampaignCharacterDto
                    {
                        id = c.id,
                        name = trimmed ?? c.name,
                        icon_url = iconUrl ?? c.icon_url,
                        person = person,
                        equipment = equipment,
                        preset = preset ?? c.preset
                    }))));
            Save(path, updated);
            return updated;
        }

        public static CampaignSummaryDto AddLocation(string path)
        {
            CampaignSummaryDto campaign = Load(path);
            CampaignSummaryDto updated = WithLocations(campaign, Append(campaign.locations,
                NewLocation(string.Format("Stage Set {0}",
                    NextSectionNumber(campaign.locations, l => l.name, "Stage Set")))));
            Save(path, updated);
            return updated;
        }

        /// <summary>
        /// Adds a stage set to a specific encounter only; it lands in this
        /// encounter's own stage_set. An unspecified default type, not templated.
        /// </summary>
        public static CampaignSummaryDto AddLocationToEncounter(
            string path, string encounterId)
        {
            CampaignSummaryDto campaign = Load(path);
            EncounterDto enc = FindById(campaign.encounters, encounterId,
                e => e.id);
            if (enc == null)
                return campaign;

            CampaignLocationDto next = NewLocation(string.Format("Stage Set {0}",
                NextSectionNumber(enc.stage_set, l => l.name, "Stage Set")));
            CampaignSummaryDto updated = WithEncounters(campaign, MapById(
                campaign.encounters, encounterId, e => e.id,
                e => WithEncounterStageSet(e, Append(e.stage_set, next))));
            Save(path, updated);
            return updated;
        }

        /// <summary>
        /// Updates a location in place inside both lists, so a scene appears
        /// identical when viewed from the campaign catalog and from an
        /// encounter. Null fields keep their current value.
        /// </summary>
        public static CampaignSummaryDto UpdateLocation(
            string path, string locationId,
            string name, string iconUrl, string imageId,
            string model, List<CampaignItemDto> location,
            List<CampaignItemDto> effects, double? yaw, double? pitch,
            IReadOnlyList<CampaignZoneDto> zones,
            CampaignBackdropDto backdrop,
            CampaignHolmQuoteDto holmQuote)
        {
            CampaignSummaryDto campaign = Load(path);
            // icon_url/model/image are the exported asset's RESOLVED path
            // (set after export) — overwriting that on text edits would 404
            // the whole backdrop after reload. Keep the resolved value once
            // it's a path, not a UUID.
            string trimmedName = name == null ? null : name.Trim();
            CampaignSummaryDto withLocations = WithLocations(campaign, MapById(
                campaign.locations, locationId, l => l.id,
                l => new CampaignLocationDto
                {
                    id = l.id,
                    name = trimmedName ?? l.name,
                    icon_url = UUID(iconUrl) ? UUID(l.icon_url) ? null : l.icon_url : (iconUrl ?? l.icon_url),
                    model = UUID(model) ? UUID(l.model) ? null : l.model : (model ?? l.model),
                    image = UUID(imageId) ? UUID(l.image) ? null : l.image : (imageId ?? l.image),
                    location = location ?? l.location,
                    effects = effects ?? l.effects,
                    source_data = l.source_data,
                    yaw = yaw ?? l.yaw,
                    pitch = pitch ?? l.pitch,
                    zones = zones ?? l.zones,
                    backdrop = backdrop ?? l.backdrop,
                    holm_quote = holmQuote ?? l.holm_quote
                }));
            CampaignSummaryDto updated = WithEncounters(withLocations,
                MapEncounters(withLocations.encounters, enc => WithEncounterStageSet(enc,
                    MapById(enc.stage_set, locationId, l => l.id, l => new CampaignLocationDto
                    {
                        id = l.id,
                        name = trimmedName ?? l.name,
                        icon_url = UUID(iconUrl) ? UUID(l.icon_url) ? null : l.icon_url : (iconUrl ?? l.icon_url),
                        model = UUID(model) ? UUID(l.model) ? null : l.model : (model ?? l.model),
                        image = UUID(imageId) ? UUID(l.image) ? null : l.image : (imageId ?? l.image),
                        location = location ?? l.location,
                        effects = effects ?? l.effects,
                        source_data = l.source_data,
                        yaw = yaw ?? l.yaw,
                        pitch = pitch ?? l.pitch,
                        zones = zones ?? l.zones,
                        backdrop = backdrop ?? l.backdrop,
                        holm_quote = holmQuote ?? l.holm_quote
                    }))));
            Save(path, updated);
            return updated;
        }

        public static CampaignSummaryDto AddPostFx(string path)
        {
            CampaignSummaryDto campaign = Load(path);
            CampaignSummaryDto updated = WithPostFx(campaign, Append(campaign.post_fx,
                NewPostFx(string.Format("PostFX {0}",
                    NextSectionNumber(campaign.post_fx, i => i.name, "PostFX")))));
            Save(path, updated);
            return updated;
        }

        /// <summary>
        /// Adds a PostFX preset to a specific encounter only. It persists in
        /// the campaign-level post_fx (the preset catalog other encounters
        /// reuse) AND inside this encounter's own post_fx — within an
        /// encounter the two mirror, though the active pick is per encounter.
        /// An unspecified default effect, not templated (like new characters
        /// and stage sets).
        /// </summary>
        public static CampaignSummaryDto AddPostFxToEncounter(
            string path, string encounterId)
        {
            CampaignSummaryDto campaign = Load(path);
            EncounterDto enc = FindById(campaign.encounters, encounterId,
                e => e.id);
            if (enc == null)
                return campaign;

            CampaignPostFxDto next = NewPostFx(string.Format("PostFX {0}",
                NextSectionNumber(enc.post_fx, i => i.name, "PostFX")));
            CampaignSummaryDto updated = WithPostFx(campaign,
                Append(campaign.post_fx, next));
            updated = WithEncounters(updated, MapById(updated.encounters,
                encounterId, e => e.id,
                e => WithEncounterPostFx(e, Append(e.post_fx,
                    CopyPostFx(next)))));
            Save(path, updated);
            return updated;
        }

        /// <summary>
        /// Updates a PostFX preset in place inside both lists, so a preset
        /// picked in an encounter stages the same props whatever the campaign
        /// catalog says (the runtime resolves by id against whichever list it
        /// reads). Null fields keep their current value.
        /// </summary>
        public static CampaignSummaryDto UpdatePostFx(
            string path, string postFxId,
            string name, string iconUrl, string imageId,
            List<CampaignItemDto> effects, double? yaw,
            IReadOnlyList<CampaignZoneDto> zones,
            CampaignHolmQuoteDto holmQuote)
        {
            CampaignSummaryDto campaign = Load(path);
            string trimmed = name == null ? null : name.Trim();
            CampaignSummaryDto withPost = WithPostFx(campaign, MapById(
                campaign.post_fx, postFxId, i => i.id,
                i => new CampaignPostFxDto
                {
                    id = i.id,
                    name = trimmed ?? i.name,
                    icon_url = iconUrl ?? i.icon_url,
                    image_id = imageId ?? i.image_id,
                    effects = effects ?? i.effects,
                    yaw = yaw ?? i.yaw,
                    zones = zones ?? i.zones,
                    holm_quote = holmQuote ?? i.holm_quote
                }));
            CampaignSummaryDto updated = WithEncounters(withPost,
                MapEncounters(withPost.encounters, enc => WithEncounterPostFx(enc,
                    MapById(enc.post_fx, postFxId, i => i.id, i => new CampaignPostFxDto
                    {
                        id = i.id,
                        name = trimmed ?? i.name,
                        icon_url = iconUrl ?? i.icon_url,
                        image_id = imageId ?? i.image_id,
                        effects = effects ?? i.effects,
                        yaw = yaw ?? i.yaw,
                        zones = zones ?? i.zones,
                        holm_quote = holmQuote ?? i.holm_quote
                    }))));
            Save(path, updated);
            return updated;
        }

        public static CampaignSummaryDto AddEncounter(string path)
        {
            CampaignSummaryDto campaign = Load(path);
            List<EncounterDto> encounters = Append(campaign.encounters,
                NewEncounter(string.Format("Scene {0}",
                    NextSectionNumber(campaign.encounters, e => e.name, "Scene"))));
            CampaignSummaryDto updated = WithEncounters(campaign, encounters);
            Save(path, updated);
            return updated;
        }

        /// <summary>
        /// Moves a person from one slot (index into to-person) to another.
        /// </summary>
        public static CampaignSummaryDto MoveCharacter(
            string path, string encounterId, int from, int to)
        {
            CampaignSummaryDto campaign = Load(path);
            CampaignSummaryDto updated = WithEncounters(campaign,
                MapById(campaign.encounters, encounterId,
                    e => e.id,
                    e => WithEncounterCharacters(e,
                        Move(e.characters, from, to))));
            Save(path, updated);
            return updated;
        }

        /// <summary>
        /// Moves a location from one slot (index into to-stage) to another.
        /// </summary>
        public static CampaignSummaryDto MoveLocation(
            string path, string encounterId, int from, int to)
        {
            CampaignSummaryDto campaign = Load(path);
            CampaignSummaryDto updated = WithEncounters(campaign,
                MapById(campaign.encounters, encounterId,
                    e => e.id,
                    e => WithEncounterStageSet(e,
                        Move(e.stage_set, from, to))));
            Save(path, updated);
            return updated;
        }

        // --- helpers ------------------------------------------------------

        private static CampaignCharacterDto NewCharacter(string name)
        {
            string id = Guid.NewGuid().ToString();
            return new CampaignCharacterDto
            {
                id = id,
                name = name,
                person = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = id + "-body", name = "Body" }
                },
                equipment = Array.Empty<CampaignItemDto>()
            };
        }

        private static CampaignLocationDto NewLocation(string name)
        {
            string id = Guid.NewGuid().ToString();
            return new CampaignLocationDto
            {
                id = id,
                name = name,
                location = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = id + "-backdrop", name = "Backdrop" }
                },
                effects = Array.Empty<CampaignItemDto>()
            };
        }

        private static CampaignPostFxDto NewPostFx(string name)
        {
            return new CampaignPostFxDto
            {
                id = Guid.NewGuid().ToString(),
                name = name,
                effects = Array.Empty<CampaignItemDto>()
            };
        }

        private static CampaignSummaryDto WithCharacters(
            CampaignSummaryDto campaign,
            List<CampaignCharacterDto> characters)
        {
            return new CampaignSummaryDto
            {
                name = campaign.name, characters = characters,
                locations = campaign.locations, model_artifacts = campaign.model_artifacts,
                presets = campaign.presets, locals = campaign.locals,
                post_fx = campaign.post_fx ?? new List<CampaignPostFxDto>(),
                encounters = campaign.encounters,
                chapters = campaign.chapters ?? new List<ChapterDto>()
            };
        }

        private static CampaignSummaryDto WithLocations(
            CampaignSummaryDto campaign,
            List<CampaignLocationDto> locations)
        {
            return new CampaignSummaryDto
            {
                name = campaign.name, characters = campaign.characters,
                locations = locations, model_artifacts = campaign.model_artifacts,
                presets = campaign.presets, locals = campaign.locals,
                post_fx = campaign.post_fx ?? new List<CampaignPostFxDto>(),
                encounters = campaign.encounters,
                chapters = campaign.chapters ?? new List<ChapterDto>()
            };
        }

        private static CampaignSummaryDto WithPostFx(
            CampaignSummaryDto campaign,
            List<CampaignPostFxDto> postFx)
        {
            return new CampaignSummaryDto
            {
                name = campaign.name, characters = campaign.characters,
                locations = campaign.locations, model_artifacts = campaign.model_artifacts,
                presets = campaign.presets, locals = campaign.locals,
                post_fx = postFx, encounters = campaign.encounters,
                chapters = campaign.chapters ?? new List<ChapterDto>()
            };
        }

        private static CampaignSummaryDto WithEncounters(
            CampaignSummaryDto campaign,
            List<EncounterDto> encounters)
        {
            return new CampaignSummaryDto
            {
                name = campaign.name, characters = campaign.characters,
                locations = campaign.locations, model_artifacts = campaign.model_artifacts,
                presets = campaign.presets, locals = campaign.locals,
                post_fx = campaign.post_fx ?? new List<CampaignPostFxDto>(),
                encounters = encounters,
                chapters = campaign.chapters ?? new List<ChapterDto>()
            };
        }

        private static List<T> Append<T>(
            IReadOnlyList<T> list, T item)
        {
            var result = new List<T>(list);
            result.Add(item);
            return result;
        }

        /// <summary>
        /// Highest number used by "&lt;prefix&gt; N"-style section names plus
        /// one, numbered in creation order (index+1 breaks when an old temp-id
        /// section is removed). Not "next free integer": reusing freed numbers
        /// collided with existing names. Custom-named sections don't
        /// advance the counter.
        /// </summary>
        private static int NextSectionNumber<T>(
            IReadOnlyList<T> list, Func<T, string> name, string prefix)
        {
            int highest = 0;
            string stem = prefix + " ";
            foreach (T item in list)
            {
                string sectionName = name(item);
                if (sectionName == null || !sectionName.StartsWith(stem))
                    continue;
                int n;
                if (int.TryParse(sectionName.Substring(stem.Length), out n) && n > highest)
                    highest = n;
            }
            return highest + 1;
        }

        private static List<T> Move<T>(
            IReadOnlyList<T> list, int from, int to)
        {
            if (from < 0 || from >= list.Count || to < 0 || to >= list.Count)
                return new List<T>(list);

            var result = new List<T>(list);
            T item = result[from];
            result.RemoveAt(from);
            result.Insert(to, item);
            return result;
        }

        private static T FindById<T>(
            IReadOnlyList<T> list, string id, Func<T, string> key)
        {
            foreach (T item in list)
            {
                if (key(item) == id)
                    return item;
            }
            return default(T);
        }

        private static List<T> MapById<T>(
            IReadOnlyList<T> list, string id,
            Func<T, string> key, Func<T, T> map)
        {
            var result = new List<T>();
            foreach (T item in list)
                result.Add(key(item) == id ? map(item) : item);
            return result;
        }

        private static List<EncounterDto> MapEncounters(
            IReadOnlyList<EncounterDto> encounters,
            Func<EncounterDto, EncounterDto> map)
        {
            var result = new List<EncounterDto>();
            foreach (EncounterDto enc in encounters)
                result.Add(map(enc));
            return result;
        }

        /// <summary>Encounter copy of a campaign-level PostFX preset — the
        /// runtime reads post_fx from encounters[selected], so a staged preset
        /// must live in both lists with the same item ids.</summary>
        private static CampaignPostFxDto CopyPostFx(CampaignPostFxDto i)
        {
            return new CampaignPostFxDto
            {
                id = i.id,
                name = i.name,
                icon_url = i.icon_url,
                image_id = i.image_id,
                effects = i.effects,
                yaw = i.yaw,
                zones = i.zones,
                holm_quote = i.holm_quote
            };
        }
    }
}
