/*
 * Keeps the campaigns in memory and edits them by building replacements rather than changing
 * objects in place: each change rebuilds the affected campaign, encounter or section through the
 * With helpers and swaps in a new Campaigns list. MutateCampaign is the usual path; it transforms
 * the campaign with the given id, then SaveAndNotify writes the list to the preferences, if there
 * are any, and raises Changed. New ids come from the shared _nextId counter, which starts past the
 * highest trailing number among the loaded ids. An encounter holds copies of campaign sections
 * under the same ids, so renames, saves and campaign-level removals also go through every
 * encounter.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Campaign
{
    public sealed partial class CampaignStore
    {
        /// <summary>
        /// May be null. Then nothing is loaded or saved, and the store works on the seed data for
        /// as long as it lives.
        /// </summary>
        private readonly ICampaignPreferences _preferences;

        /// <summary>
        /// Raised after each change that reaches SaveAndNotify, and after SetActiveCampaign changes
        /// the active id. Handlers already see the new Campaigns list.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Replaced as a whole on each change, never edited, so a reference a caller kept still
        /// shows the state from the moment it was read.
        /// </summary>
        public IReadOnlyList<CampaignSummaryDto> Campaigns { get; private set; }

        public string ActiveCampaignId { get; private set; }

        /// <summary>
        /// One counter for every kind of new id and for the numbered default item names. Each use
        /// reads the value and then increments it, so two ids minted by this store never share a
        /// number. Numbers taken by calls that then find no campaign are not given back.
        /// </summary>
        private int _nextId = 1;

        public CampaignStore(ICampaignPreferences preferences = null)
        {
            _preferences = preferences;
            IReadOnlyList<CampaignSummaryDto> loaded = _preferences?.GetCampaigns();
            // A missing or empty saved list falls back to the seed data, so the store starts with
            // at least one campaign.
            Campaigns = loaded != null && loaded.Count > 0 ? loaded : Seed();
            // Computed from whatever was loaded or seeded, so ids minted from now on come after
            // every trailing number already in use.
            _nextId = NextIdFrom(Campaigns);
        }

        internal void SetActiveCampaign(string campaignId)
        {
            // Null and empty both mean no active campaign, so switching between them raises no
            // Changed. The id is not checked against Campaigns, and the active id is not written
            // to the preferences.
            string next = string.IsNullOrEmpty(campaignId) ? null : campaignId;
            if (next == ActiveCampaignId)
            {
                return;
            }
            ActiveCampaignId = next;
            Changed?.Invoke();
        }

        internal void AddCampaign(string name = null)
        {
            // Adds the campaign directly instead of through MutateCampaign, because no campaign
            // has this id yet. Every roster starts as an empty array rather than null. Without a
            // name, NextDefaultCampaignName picks one: with "Campaign 01" and "Campaign 07"
            // present, the new one is "Campaign 08".
            var campaign = new CampaignSummaryDto
            {
                id = $"campaign-new-{_nextId}",
                name = string.IsNullOrWhiteSpace(name) ? NextDefaultCampaignName() : name.Trim(),
                characters = Array.Empty<CampaignCharacterDto>(),
                locations = Array.Empty<CampaignLocationDto>(),
                encounters = Array.Empty<EncounterDto>(),
                post_fx = Array.Empty<CampaignPostFxDto>(),
                chapters = Array.Empty<ChapterDto>(),
            };
            _nextId++;
            Campaigns = Append(Campaigns, campaign);
            SaveAndNotify();
        }

        public string NextDefaultCampaignName()
        {
            // The number is formatted with two digits, so 3 gives "Campaign 03". SectionNumber
            // reads it back as 3, and 120 is written as "Campaign 120".
            int number = NextSectionNumber(Campaigns, c => c.name, "Campaign");
            return $"Campaign {number:D2}";
        }

        internal void SetCampaignNotes(string campaignId, string notes)
        {
            if (string.IsNullOrEmpty(campaignId))
            {
                return;
            }
            // Null notes count as empty text. When the text matches what is stored, the method
            // returns before MutateCampaign, so nothing is saved and Changed is not raised.
            string normalized = notes ?? string.Empty;
            CampaignSummaryDto existing = FindById(Campaigns, campaignId, c => c.id);
            if (existing == null || (existing.notes ?? string.Empty) == normalized)
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithNotes(campaign, normalized));
        }

        internal void RenameCampaign(string campaignId, string name)
        {
            // A blank name is ignored rather than clearing the name. Other names are stored
            // trimmed.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithName(campaign, name.Trim()));
        }

        internal void RemoveCampaign(string campaignId)
        {
            if (string.IsNullOrEmpty(campaignId))
            {
                return;
            }
            // The list is rebuilt and saved, and Changed is raised, even when no campaign has this
            // id. The active id is cleared only when it named the removed campaign.
            Campaigns = RemoveById(Campaigns, campaignId, c => c.id);
            if (ActiveCampaignId == campaignId)
            {
                ActiveCampaignId = null;
            }
            SaveAndNotify();
        }

        internal void CopyCampaign(string campaignId, string name = null)
        {
            CampaignSummaryDto source = FindById(Campaigns, campaignId, c => c.id);
            if (source == null)
            {
                return;
            }
            // Only the campaign id is new. The copy shares every roster list and every section
            // object with the source, so both campaigns hold sections with the same ids. Later
            // edits through this store build new objects and do not change the shared ones.
            // Without a name the copy is named "<source name> Copy".
            var copy = new CampaignSummaryDto
            {
                id = $"campaign-new-{_nextId}",
                name = string.IsNullOrWhiteSpace(name) ? CopyName(source.name) : name.Trim(),
                icon_url = source.icon_url,
                notes = source.notes,
                characters = source.characters,
                locations = source.locations,
                encounters = source.encounters,
                post_fx = source.post_fx,
                chapters = source.chapters,
            };
            _nextId++;
            // The copy goes right after its source. InsertAfter puts it at the end when the source
            // object is not found.
            Campaigns = InsertAfter(Campaigns, source, copy);
            SaveAndNotify();
        }

        internal void CopyEncounter(string campaignId, string encounterId, string name = null)
        {
            // Checked before the counter is used, so a missing campaign or encounter does not
            // spend an id. Inside the transform the source is found again in the campaign being
            // rebuilt. The copy keeps the chapter, description, notes, rosters and clear index of
            // the source, under the new id and name.
            if (FindEncounter(campaignId, encounterId) == null)
            {
                return;
            }
            var copyId = $"enc-new-{_nextId}";
            _nextId++;
            MutateCampaign(campaignId, campaign =>
            {
                EncounterDto source = FindById(campaign.encounters, encounterId, e => e.id);
                EncounterDto copy = WithEncounterIdentity(source, copyId,
                    string.IsNullOrWhiteSpace(name) ? CopyName(source.name) : name.Trim());
                return WithEncounters(campaign, InsertAfter(campaign.encounters, source, copy));
            });
        }

        public string DefaultCampaignCopyName(string campaignId)
        {
            return CopyName(FindById(Campaigns, campaignId, c => c.id)?.name);
        }

        public string DefaultEncounterCopyName(string campaignId, string encounterId)
        {
            return CopyName(FindEncounter(campaignId, encounterId)?.name);
        }

        /// <summary>
        /// Adds " Copy" to the name. A null name, for example from DefaultCampaignCopyName with an
        /// unknown id, gives " Copy" with a leading space, because concatenating null adds nothing.
        /// </summary>
        private static string CopyName(string name)
        {
            return name + " Copy";
        }

        /// <summary>
        /// IndexOf compares with the element type's Equals. When the anchor is not found the index
        /// is -1 and the item goes at the end. For example, [A, B, C] with anchor B gives [A, B,
        /// copy, C].
        /// </summary>
        private static List<T> InsertAfter<T>(IReadOnlyList<T> list, T anchor, T item)
            where T : class
        {
            var result = new List<T>(list);
            int anchorIndex = result.IndexOf(anchor);
            result.Insert(anchorIndex < 0 ? result.Count : anchorIndex + 1, item);
            return result;
        }

        internal void AddCharacter(string campaignId, string encounterId)
        {
            string characterId = $"char-new-{_nextId}";
            _nextId++;
            MutateCampaign(campaignId, campaign =>
            {
                // With no encounter, the character joins the campaign roster. With one, it joins
                // only that encounter's roster and is numbered from that encounter's names, so the
                // campaign roster does not receive it. The id is taken before the transform runs,
                // so it is used up even when the campaign or encounter is missing.
                if (encounterId == null)
                {
                    return WithCharacters(campaign, Append(campaign.characters, CreateCharacter(characterId,
                        $"Character {NextSectionNumber(campaign.characters, c => c.name, "Character")}")));
                }
                return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    encounter => WithEncounterCharacters(encounter, Append(encounter.characters,
                        CreateCharacter(characterId,
                            $"Character {NextSectionNumber(encounter.characters, c => c.name, "Character")}")))));
            });
        }

        /// <summary>
        /// A new character starts with a single "Body" item, whose id is the character id plus
        /// "-body", and no equipment. TrailingInt reads only what follows the last dash, so
        /// "char-new-7-body" counts as 0 when NextIdFrom scans it.
        /// </summary>
        private static CampaignCharacterDto CreateCharacter(string id, string name)
        {
            return new CampaignCharacterDto
            {
                id = id,
                name = name,
                person = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = id + "-body", name = "Body" },
                },
                equipment = Array.Empty<CampaignItemDto>(),
            };
        }

        internal void RemoveCharacter(string campaignId, string characterId, string encounterId)
        {
            if (string.IsNullOrEmpty(characterId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                // With an encounter id, only that encounter's entry is removed and the campaign
                // roster keeps the character. Without one, the character leaves the campaign
                // roster and every encounter, because encounters hold copies under the same id.
                if (encounterId != null)
                {
                    return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                        encounter => WithEncounterCharacters(encounter,
                            RemoveById(encounter.characters, characterId, c => c.id))));
                }
                CampaignSummaryDto stripped = WithCharacters(campaign,
                    RemoveById(campaign.characters, characterId, c => c.id));
                return WithEncounters(stripped, MapEncounters(stripped.encounters,
                    encounter => WithEncounterCharacters(encounter,
                        RemoveById(encounter.characters, characterId, c => c.id))));
            });
        }

        internal void RenameCharacter(string campaignId, string characterId, string name)
        {
            if (string.IsNullOrEmpty(characterId) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                // The name is stored as given, without trimming, both on the campaign entry and on
                // every encounter copy with this id, so the copies keep matching the roster entry.
                CampaignSummaryDto renamedCampaign = WithCharacters(campaign,
                    MapById(campaign.characters, characterId, c => c.id,
                        character => WithCharacterName(character, name)));
                return WithEncounters(renamedCampaign, MapEncounters(renamedCampaign.encounters,
                    encounter => WithEncounterCharacters(encounter,
                        MapById(encounter.characters, characterId, c => c.id,
                            character => WithCharacterName(character, name)))));
            });
        }

        internal void AddLocation(string campaignId, string encounterId)
        {
            // Follows the same split as AddCharacter. Without an encounter the stage set joins the
            // campaign's locations. With one it joins only that encounter's stage_set and is
            // numbered from that encounter's names. The id is used up either way.
            string locationId = $"loc-new-{_nextId}";
            _nextId++;
            MutateCampaign(campaignId, campaign =>
            {
                if (encounterId == null)
                {
                    return WithLocations(campaign, Append(campaign.locations, CreateStageSet(locationId,
                        $"Stage Set {NextSectionNumber(campaign.locations, l => l.name, "Stage Set")}")));
                }
                return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    encounter => WithEncounterStageSet(encounter, Append(encounter.stage_set,
                        CreateStageSet(locationId,
                            $"Stage Set {NextSectionNumber(encounter.stage_set, l => l.name, "Stage Set")}")))));
            });
        }

        /// <summary>
        /// A new stage set starts with a single "Backdrop" piece, whose id is the set id plus
        /// "-backdrop", and no effects.
        /// </summary>
        private static CampaignLocationDto CreateStageSet(string id, string name)
        {
            return new CampaignLocationDto
            {
                id = id,
                name = name,
                location = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = id + "-backdrop", name = "Backdrop" },
                },
                effects = Array.Empty<CampaignItemDto>(),
            };
        }

        internal void RemoveLocation(string campaignId, string locationId, string encounterId)
        {
            if (string.IsNullOrEmpty(locationId))
            {
                return;
            }
            // Same split as RemoveCharacter. An encounter id removes only that encounter's entry;
            // without one, the stage set leaves the campaign roster and every encounter that holds
            // it.
            MutateCampaign(campaignId, campaign =>
            {
                if (encounterId != null)
                {
                    return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                        encounter => WithEncounterStageSet(encounter,
                            RemoveById(encounter.stage_set, locationId, l => l.id))));
                }
                CampaignSummaryDto stripped = WithLocations(campaign,
                    RemoveById(campaign.locations, locationId, l => l.id));
                return WithEncounters(stripped, MapEncounters(stripped.encounters,
                    encounter => WithEncounterStageSet(encounter,
                        RemoveById(encounter.stage_set, locationId, l => l.id))));
            });
        }

        internal void RenameLocation(string campaignId, string locationId, string name)
        {
            if (string.IsNullOrEmpty(locationId) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                // Like RenameCharacter, this renames the campaign entry and every encounter copy
                // with the same id, and stores the name untrimmed.
                CampaignSummaryDto renamedCampaign = WithLocations(campaign,
                    MapById(campaign.locations, locationId, l => l.id,
                        location => WithLocationName(location, name)));
                return WithEncounters(renamedCampaign, MapEncounters(renamedCampaign.encounters,
                    encounter => WithEncounterStageSet(encounter,
                        MapById(encounter.stage_set, locationId, l => l.id,
                            location => WithLocationName(location, name)))));
            });
        }

        internal void AddPerson(string campaignId, string characterId)
        {
            // The new item's id and name share one counter value: with _nextId at 12, this creates
            // "person-new-12" named "New Person 12". Only the campaign-roster character gets it;
            // encounter copies with the same id are left as they were.
            CampaignItemDto person = NewItem("person", "New Person");
            MutateCampaign(campaignId, campaign => WithCharacters(campaign,
                MapById(campaign.characters, characterId, c => c.id,
                    character => WithCharacterPerson(character, Append(character.person, person)))));
        }

        internal void RemovePerson(string campaignId, string characterId, string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return;
            }
            // An unknown character or item id leaves the data as it was. MutateCampaign checks
            // only the campaign id, so the store still saves and raises Changed.
            MutateCampaign(campaignId, campaign => WithCharacters(campaign,
                MapById(campaign.characters, characterId, c => c.id,
                    character => WithCharacterPerson(character,
                        RemoveById(character.person, itemId, i => i.id)))));
        }

        internal void AddEquipment(string campaignId, string characterId)
        {
            // Works like AddPerson, on the equipment list, with the "equip" id prefix. Encounter
            // copies are not touched.
            CampaignItemDto equipment = NewItem("equip", "New Equipment");
            MutateCampaign(campaignId, campaign => WithCharacters(campaign,
                MapById(campaign.characters, characterId, c => c.id,
                    character => WithCharacterEquipment(character, Append(character.equipment, equipment)))));
        }

        internal void RemoveEquipment(string campaignId, string characterId, string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithCharacters(campaign,
                MapById(campaign.characters, characterId, c => c.id,
                    character => WithCharacterEquipment(character,
                        RemoveById(character.equipment, itemId, i => i.id)))));
        }

        internal void AddLocationPiece(string campaignId, string locationId)
        {
            // Works like AddPerson, on a campaign stage set's pieces. The "locpiece" prefix gives
            // ids such as "locpiece-new-12". Encounter copies of the stage set are not touched.
            CampaignItemDto piece = NewItem("locpiece", "New Location");
            MutateCampaign(campaignId, campaign => WithLocations(campaign,
                MapById(campaign.locations, locationId, l => l.id,
                    location => WithLocationPieces(location, Append(location.location, piece)))));
        }

        internal void RemoveLocationPiece(string campaignId, string locationId, string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithLocations(campaign,
                MapById(campaign.locations, locationId, l => l.id,
                    location => WithLocationPieces(location,
                        RemoveById(location.location, itemId, i => i.id)))));
        }

        internal void AddEffect(string campaignId, string locationId)
        {
            // Works like AddLocationPiece, on a campaign stage set's effects list.
            CampaignItemDto effect = NewItem("effect", "New Effect");
            MutateCampaign(campaignId, campaign => WithLocations(campaign,
                MapById(campaign.locations, locationId, l => l.id,
                    location => WithLocationEffects(location, Append(location.effects, effect)))));
        }

        internal void RemoveEffect(string campaignId, string locationId, string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithLocations(campaign,
                MapById(campaign.locations, locationId, l => l.id,
                    location => WithLocationEffects(location,
                        RemoveById(location.effects, itemId, i => i.id)))));
        }

        internal void AddEncounter(string campaignId, string name = null, string chapterId = null)
        {
            string encounterId = $"enc-new-{_nextId}";
            _nextId++;
            MutateCampaign(campaignId, campaign =>
            {
                // An empty chapterId becomes null, meaning no chapter. The id is not checked
                // against the campaign's chapters. Without a name, the number comes after the
                // highest "Encounter n" name, in two digits: "Encounter 01" and "Encounter 04"
                // give "Encounter 05".
                var encounter = new EncounterDto
                {
                    id = encounterId,
                    name = string.IsNullOrWhiteSpace(name)
                        ? $"Encounter {NextSectionNumber(campaign.encounters, e => e.name, "Encounter"):D2}"
                        : name.Trim(),
                    chapter_id = string.IsNullOrEmpty(chapterId) ? null : chapterId,
                    characters = Array.Empty<CampaignCharacterDto>(),
                    stage_set = Array.Empty<CampaignLocationDto>(),
                    post_fx = Array.Empty<CampaignPostFxDto>(),
                };
                return WithEncounters(campaign, Append(campaign.encounters, encounter));
            });
        }

        public string NextDefaultEncounterName(string campaignId)
        {
            CampaignSummaryDto campaign = FindById(Campaigns, campaignId, c => c.id);
            // With an unknown campaign the encounter list is null, so the number is 1 and the name
            // "Encounter 01". For a known campaign this is the same name AddEncounter picks when
            // it gets no name.
            int number = NextSectionNumber(campaign?.encounters, e => e.name, "Encounter");
            return $"Encounter {number:D2}";
        }

        public string NextDefaultCharacterName(string campaignId)
        {
            CampaignSummaryDto campaign = FindById(Campaigns, campaignId, c => c.id);
            return $"Character {NextSectionNumber(campaign?.characters, c => c.name, "Character")}";
        }

        public string NextDefaultStageSetName(string campaignId)
        {
            CampaignSummaryDto campaign = FindById(Campaigns, campaignId, c => c.id);
            return $"Stage Set {NextSectionNumber(campaign?.locations, l => l.name, "Stage Set")}";
        }

        public string NextDefaultPostFxName(string campaignId)
        {
            CampaignSummaryDto campaign = FindById(Campaigns, campaignId, c => c.id);
            return $"PostFX {NextSectionNumber(campaign?.post_fx, i => i.name, "PostFX")}";
        }

        /// <summary>
        /// Returns the highest number among names of the form "&lt;prefix&gt; &lt;n&gt;", plus one.
        /// Gaps are not filled: "Stage Set 1", "Stage Set 4" and "Backdrop" read as 1, 4 and 0, so
        /// the result is 5. A null or empty list gives 1.
        /// </summary>
        private static int NextSectionNumber<T>(
            IReadOnlyList<T> items, Func<T, string> nameOf, string prefix)
        {
            int highest = 0;
            if (items != null)
            {
                foreach (T item in items)
                {
                    highest = Math.Max(highest, SectionNumber(nameOf(item), prefix));
                }
            }
            return highest + 1;
        }

        /// <summary>
        /// The prefix and its space are matched without regard to case. The rest is trimmed and
        /// parsed with int.TryParse, so "character 3" reads as 3 and "Character 3b" as 0.
        /// "Character -2" reads as -2, which loses to the starting 0 in NextSectionNumber.
        /// </summary>
        private static int SectionNumber(string name, string prefix)
        {
            string marker = prefix + " ";
            if (string.IsNullOrEmpty(name) || !name.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return int.TryParse(name.Substring(marker.Length).Trim(), out int number) ? number : 0;
        }

        internal void RemoveEncounter(string campaignId, string encounterId)
        {
            if (string.IsNullOrEmpty(encounterId))
            {
                return;
            }
            // Only the encounter is removed. The sections it held stay in the campaign rosters.
            MutateCampaign(campaignId, campaign =>
                WithEncounters(campaign, RemoveById(campaign.encounters, encounterId, e => e.id)));
        }

        internal void RenameEncounter(string campaignId, string encounterId, string name)
        {
            if (string.IsNullOrEmpty(encounterId) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            // Description and notes are kept through WithEncounterDetails. The name is stored
            // untrimmed.
            MutateCampaign(campaignId, campaign => WithEncounters(campaign,
                MapById(campaign.encounters, encounterId, e => e.id,
                    encounter => WithEncounterName(encounter, name))));
        }

        internal void SetEncounterDetails(string campaignId, string encounterId,
            string name, string description, string notes)
        {
            if (string.IsNullOrEmpty(encounterId))
            {
                return;
            }
            EncounterDto existing = FindById(
                FindById(Campaigns, campaignId, c => c.id)?.encounters,
                encounterId, e => e.id);
            if (existing == null)
            {
                return;
            }
            // A blank name keeps the old name. A null description or null notes keep the old text,
            // while an empty string clears it.
            string nextName = string.IsNullOrWhiteSpace(name) ? existing.name : name.Trim();
            string nextDescription = description ?? existing.description ?? string.Empty;
            string nextNotes = notes ?? existing.notes ?? string.Empty;
            // Missing old text counts as empty, so passing "" over a null description is no change
            // and nothing is saved. When something else does change, the null is stored as "".
            if (nextName == existing.name
                && nextDescription == (existing.description ?? string.Empty)
                && nextNotes == (existing.notes ?? string.Empty))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithEncounters(campaign,
                MapById(campaign.encounters, encounterId, e => e.id,
                    encounter => WithEncounterDetails(encounter, nextName, nextDescription, nextNotes))));
        }

        internal void AddChapter(string campaignId, string name = null)
        {
            string chapterId = $"chapter-new-{_nextId}";
            _nextId++;
            MutateCampaign(campaignId, campaign =>
            {
                // Without a name the chapter is numbered past the highest "Chapter n" name, with
                // no padding, so "Chapter 2" is followed by "Chapter 3".
                var chapter = new ChapterDto
                {
                    id = chapterId,
                    name = string.IsNullOrWhiteSpace(name)
                        ? $"Chapter {NextSectionNumber(campaign.chapters, c => c.name, "Chapter")}"
                        : name.Trim(),
                };
                return WithChapters(campaign, Append(campaign.chapters, chapter));
            });
        }

        public string NextDefaultChapterName(string campaignId)
        {
            CampaignSummaryDto campaign = FindById(Campaigns, campaignId, c => c.id);
            return $"Chapter {NextSectionNumber(campaign?.chapters, c => c.name, "Chapter")}";
        }

        internal void RenameChapter(string campaignId, string chapterId, string name)
        {
            if (string.IsNullOrEmpty(chapterId) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithChapters(campaign,
                MapById(campaign.chapters, chapterId, c => c.id,
                    chapter => WithChapterDetails(chapter, name.Trim(), chapter.description, chapter.notes))));
        }

        internal void RemoveChapter(string campaignId, string chapterId)
        {
            if (string.IsNullOrEmpty(chapterId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                // Removing a chapter also removes every encounter filed under it. Encounters with
                // no chapter or another chapter keep their order. Sections those encounters held
                // stay in the campaign rosters.
                var remaining = new List<EncounterDto>();
                if (campaign.encounters != null)
                {
                    foreach (EncounterDto encounter in campaign.encounters)
                    {
                        if (encounter.chapter_id != chapterId)
                        {
                            remaining.Add(encounter);
                        }
                    }
                }
                return WithChapters(WithEncounters(campaign, remaining),
                    RemoveById(campaign.chapters, chapterId, c => c.id));
            });
        }

        /// <summary>
        /// beforeCampaignId names the campaign the moved one should stand in front of. Null or an
        /// unknown id puts it last. For example, [A, B, C] with C moved before A gives [C, A, B].
        /// </summary>
        internal void MoveCampaign(string campaignId, string beforeCampaignId)
        {
            CampaignSummaryDto moving = FindById(Campaigns, campaignId, c => c.id);
            if (moving == null)
            {
                return;
            }
            List<CampaignSummaryDto> ordered = MoveBefore(Campaigns, moving, c => c.id, beforeCampaignId);
            // A move that leaves the order as it was, such as moving the last campaign to the end,
            // saves nothing and raises no Changed.
            if (SameOrder(Campaigns, ordered, c => c.id))
            {
                return;
            }
            Campaigns = ordered;
            SaveAndNotify();
        }

        internal void MoveChapter(string campaignId, string chapterId, string beforeChapterId)
        {
            IReadOnlyList<ChapterDto> chapters = FindById(Campaigns, campaignId, c => c.id)?.chapters;
            ChapterDto moving = FindById(chapters, chapterId, c => c.id);
            if (moving == null)
            {
                return;
            }
            // Works like MoveCampaign, within one campaign's chapter list. The reordered list is
            // built from the current state before MutateCampaign runs, and MutateCampaign then
            // stores it in the campaign.
            List<ChapterDto> moved = MoveBefore(chapters, moving, c => c.id, beforeChapterId);
            if (SameOrder(chapters, moved, c => c.id))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithChapters(campaign, moved));
        }

        internal void MoveEncounter(string campaignId, string encounterId, string chapterId, string beforeEncounterId)
        {
            CampaignSummaryDto campaign = FindById(Campaigns, campaignId, c => c.id);
            EncounterDto encounter = FindById(campaign?.encounters, encounterId, e => e.id);
            // Chapters have no lists of their own. The encounter's chapter_id places it in a
            // chapter, and its position in the campaign's single encounter list gives the order.
            // Null or empty chapterId means no chapter.
            string resolvedChapterId = string.IsNullOrEmpty(chapterId) ? null : chapterId;
            if (encounter == null)
            {
                return;
            }
            // A chapter id that the campaign does not hold stops the move, and nothing changes.
            if (resolvedChapterId != null && FindById(campaign.chapters, resolvedChapterId, c => c.id) == null)
            {
                return;
            }
            EncounterDto moved = encounter.chapter_id == resolvedChapterId
                ? encounter
                : WithEncounterChapter(encounter, resolvedChapterId);
            List<EncounterDto> ordered = MoveBefore(campaign.encounters, moved, e => e.id, beforeEncounterId);
            // A change of chapter counts as a change even when the position stays the same,
            // because a new encounter object was built and the order check is skipped.
            bool orderUnchanged = ReferenceEquals(moved, encounter)
                && SameOrder(campaign.encounters, ordered, e => e.id);
            if (orderUnchanged)
            {
                return;
            }
            MutateCampaign(campaignId, c => WithEncounters(c, ordered));
        }

        /// <summary>
        /// Removes each entry with the item's id, then inserts the item in front of the first
        /// remaining entry with beforeId, or at the end. The match is by id, so the item passed in
        /// replaces the old one; this is how MoveEncounter stores an encounter with a new chapter.
        /// When beforeId is the item's own id, the item has been removed, so it goes last.
        /// </summary>
        private static List<T> MoveBefore<T>(IReadOnlyList<T> list, T item,
            Func<T, string> idOf, string beforeId)
        {
            string itemId = idOf(item);
            var result = new List<T>();
            foreach (T entry in list)
            {
                if (idOf(entry) != itemId)
                {
                    result.Add(entry);
                }
            }
            int beforeIndex = beforeId == null ? -1 : result.FindIndex(entry => idOf(entry) == beforeId);
            result.Insert(beforeIndex < 0 ? result.Count : beforeIndex, item);
            return result;
        }

        /// <summary>
        /// Compares ids position by position, not objects, so a replaced object with the same id in
        /// the same place counts as unchanged.
        /// </summary>
        private static bool SameOrder<T>(IReadOnlyList<T> before, IReadOnlyList<T> after, Func<T, string> idOf)
        {
            if (before.Count != after.Count)
            {
                return false;
            }
            for (int i = 0; i < before.Count; i++)
            {
                if (idOf(before[i]) != idOf(after[i]))
                {
                    return false;
                }
            }
            return true;
        }

        internal void SetChapterDetails(string campaignId, string chapterId,
            string name, string description, string notes)
        {
            if (string.IsNullOrEmpty(chapterId))
            {
                return;
            }
            ChapterDto existing = FindById(
                FindById(Campaigns, campaignId, c => c.id)?.chapters,
                chapterId, c => c.id);
            if (existing == null)
            {
                return;
            }
            // Same rules as SetEncounterDetails: a blank name keeps the old name, null description
            // or notes keep the old text, and missing old text compares as empty, so an edit that
            // changes nothing saves nothing.
            string nextName = string.IsNullOrWhiteSpace(name) ? existing.name : name.Trim();
            string nextDescription = description ?? existing.description ?? string.Empty;
            string nextNotes = notes ?? existing.notes ?? string.Empty;
            if (nextName == existing.name
                && nextDescription == (existing.description ?? string.Empty)
                && nextNotes == (existing.notes ?? string.Empty))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithChapters(campaign,
                MapById(campaign.chapters, chapterId, ch => ch.id,
                    chapter => WithChapterDetails(chapter, nextName, nextDescription, nextNotes))));
        }

        internal void MoveEncounterCharacter(string campaignId, string encounterId, int from, int to)
        {
            // from and to are positions in the encounter's character list. CanMove rejects equal
            // positions and anything out of range. An unknown encounter counts as having no
            // characters, so it rejects every move.
            if (!CanMove(FindEncounter(campaignId, encounterId)?.characters?.Count ?? 0, from, to))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithEncounters(campaign,
                MapById(campaign.encounters, encounterId, e => e.id,
                    encounter => WithEncounterCharacters(encounter, Move(encounter.characters, from, to)))));
        }

        internal void MoveEncounterStageSet(string campaignId, string encounterId, int from, int to)
        {
            if (!CanMove(FindEncounter(campaignId, encounterId)?.stage_set?.Count ?? 0, from, to))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithEncounters(campaign,
                MapById(campaign.encounters, encounterId, e => e.id,
                    encounter => WithEncounterStageSet(encounter, Move(encounter.stage_set, from, to)))));
        }

        internal void MoveEncounterPostFx(string campaignId, string encounterId, int from, int to)
        {
            EncounterDto encounter = FindEncounter(campaignId, encounterId);
            // This list has one more position than post_fx: the clear entry. from and to therefore
            // range over post_fx.Count + 1 positions, and the clear entry can be moved like any
            // other item.
            int pileCount = (encounter?.post_fx?.Count ?? 0) + 1;
            if (encounter == null || !CanMove(pileCount, from, to))
            {
                return;
            }
            MutateCampaign(campaignId, campaign => WithEncounters(campaign,
                MapById(campaign.encounters, encounterId, e => e.id, enc =>
                {
                    var positions = new List<CampaignPostFxDto>();
                    if (enc.post_fx != null)
                    {
                        positions.AddRange(enc.post_fx);
                    }
                    // EncounterClearIndex puts an unset index at the end of the pile. A null is
                    // inserted there for the clear entry, and after the move its new position
                    // becomes the clear index.
                    positions.Insert(EncounterClearIndex(enc), null);
                    List<CampaignPostFxDto> moved = Move(positions, from, to);
                    int clearIndex = moved.IndexOf(null);
                    // For example, a pile [X, Y] with clear index 2 becomes [X, Y, null]. Moving
                    // from 2 to 0 gives [null, X, Y], so the pile stays [X, Y] and the clear index
                    // becomes 0.
                    moved.RemoveAt(clearIndex);
                    return WithEncounterPostFx(enc, moved, clearIndex);
                })));
        }

        /// Where an encounter's clear entry sits over its pile, clamped so it never lies past
        /// the end of the pile.
        public static int EncounterClearIndex(EncounterDto encounter)
        {
            int pileCount = encounter?.post_fx?.Count ?? 0;
            // For example, with three items and no stored index the result is 3, a stored 5 also
            // gives 3, and a stored 1 gives 1.
            return Math.Min(encounter?.post_fx_clear_index ?? pileCount, pileCount);
        }

        private EncounterDto FindEncounter(string campaignId, string encounterId)
        {
            return FindById(FindById(Campaigns, campaignId, c => c.id)?.encounters, encounterId, e => e.id);
        }

        private static bool CanMove(int count, int from, int to)
        {
            // A zero count rejects every pair, and so does a move from a position onto itself.
            return from != to && from >= 0 && from < count && to >= 0 && to < count;
        }

        /// <summary>
        /// Removes and then inserts on a copy, so to is the item's index in the result. [A, B, C,
        /// D] from 1 to 3 gives [A, C, D, B]. Callers check the bounds with CanMove first.
        /// </summary>
        private static List<T> Move<T>(IReadOnlyList<T> list, int from, int to)
        {
            var result = new List<T>(list);
            T item = result[from];
            result.RemoveAt(from);
            result.Insert(to, item);
            return result;
        }

        internal void AddPostFx(string campaignId)
        {
            string postFxId = $"postfx-new-{_nextId}";
            _nextId++;
            // Adds the post fx to the campaign roster only; an encounter gets one through
            // AddEncounterPostFxFromCampaign or a save. The name follows "PostFX n", with no space
            // inside the prefix, so "PostFX 1" and "PostFX 3" give "PostFX 4".
            MutateCampaign(campaignId, campaign => WithPostFx(campaign,
                Append(campaign.post_fx, new CampaignPostFxDto
                {
                    id = postFxId,
                    name = $"PostFX {NextSectionNumber(campaign.post_fx, i => i.name, "PostFX")}",
                    settings = Array.Empty<CampaignPostFxSettingDto>(),
                })));
        }

        internal void RemovePostFx(string campaignId, string postFxId)
        {
            if (string.IsNullOrEmpty(postFxId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                CampaignSummaryDto stripped = WithPostFx(campaign,
                    RemoveById(campaign.post_fx, postFxId, i => i.id));
                // Also removes the post fx from every encounter. The two-argument
                // WithEncounterPostFx recounts each clear index, so the clear entry stays below
                // the same remaining items.
                return WithEncounters(stripped, MapEncounters(stripped.encounters,
                    encounter => WithEncounterPostFx(encounter,
                        RemoveById(encounter.post_fx, postFxId, p => p.id))));
            });
        }

        internal void RenamePostFx(string campaignId, string postFxId, string name)
        {
            if (string.IsNullOrEmpty(postFxId) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            // One delegate is used for the campaign entry and for every encounter copy, so all of
            // them get the same fields. The name is stored untrimmed.
            Func<CampaignPostFxDto, CampaignPostFxDto> renamed = item => new CampaignPostFxDto
            {
                id = item.id,
                name = name,
                icon_url = item.icon_url,
                settings = item.settings,
                preset = item.preset,
            };
            MutateCampaign(campaignId, campaign =>
            {
                CampaignSummaryDto renamedCampaign = WithPostFx(campaign,
                    MapById(campaign.post_fx, postFxId, i => i.id, renamed));
                return WithEncounters(renamedCampaign, MapEncounters(renamedCampaign.encounters,
                    encounter => WithEncounterPostFx(encounter,
                        MapById(encounter.post_fx, postFxId, p => p.id, renamed))));
            });
        }

        internal void ImportCharacter(string campaignId, string encounterId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> person, IReadOnlyList<CampaignItemDto> equipment,
            EquippableGroupDto preset = null)
        {
            // The id is taken first and the counter is incremented before ImportName reads it.
            // With _nextId at 9, the id is "char-imp-9", a blank name becomes "Character 10", and
            // the first item becomes "item-imp-10". This all happens before MutateCampaign, so the
            // numbers are used up even when the campaign is missing.
            string characterId = $"char-imp-{_nextId}";
            _nextId++;
            var character = new CampaignCharacterDto
            {
                id = characterId,
                name = ImportName(name, "Character"),
                icon_url = iconUrl,
                person = FreshItems(person),
                equipment = FreshItems(equipment),
                preset = CloneSnapshot(preset, characterId),
            };
            MutateCampaign(campaignId, campaign =>
            {
                CampaignSummaryDto withCharacter = WithCharacters(campaign,
                    Append(campaign.characters, character));
                if (encounterId == null)
                {
                    return withCharacter;
                }
                // With an encounter id, the encounter gets a shallow copy of the character under
                // the same id, next to the campaign roster entry.
                return WithEncounters(withCharacter, MapById(withCharacter.encounters, encounterId,
                    e => e.id, encounter => WithEncounterCharacters(encounter,
                        Append(encounter.characters, CopyCharacter(character)))));
            });
        }

        internal void ImportLocation(string campaignId, string encounterId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> location, IReadOnlyList<CampaignItemDto> effects,
            EquippableGroupDto preset = null)
        {
            string stageSetId = $"loc-imp-{_nextId}";
            _nextId++;
            // Same steps as ImportCharacter for a stage set. The id uses "loc-imp-", the pieces
            // and effects get fresh item ids, and the preset is cloned under the stage set's id.
            var stageSet = new CampaignLocationDto
            {
                id = stageSetId,
                name = ImportName(name, "Stage Set"),
                icon_url = iconUrl,
                location = FreshItems(location),
                effects = FreshItems(effects),
                preset = CloneSnapshot(preset, stageSetId),
            };
            MutateCampaign(campaignId, campaign =>
            {
                CampaignSummaryDto withStageSet = WithLocations(campaign,
                    Append(campaign.locations, stageSet));
                if (encounterId == null)
                {
                    return withStageSet;
                }
                return WithEncounters(withStageSet, MapById(withStageSet.encounters, encounterId,
                    e => e.id, encounter => WithEncounterStageSet(encounter,
                        Append(encounter.stage_set, CopyLocation(stageSet)))));
            });
        }

        internal void ImportPostFx(string campaignId, string encounterId, string name, string iconUrl,
            IReadOnlyList<CampaignPostFxSettingDto> settings, EquippableGroupDto preset = null)
        {
            string postFxId = $"postfx-imp-{_nextId}";
            _nextId++;
            // Unlike the other imports, the settings list is kept as passed rather than copied;
            // null becomes an empty array.
            var postFx = new CampaignPostFxDto
            {
                id = postFxId,
                name = ImportName(name, "PostFX"),
                icon_url = iconUrl,
                settings = settings ?? Array.Empty<CampaignPostFxSettingDto>(),
                preset = CloneSnapshot(preset, postFxId),
            };
            MutateCampaign(campaignId, campaign =>
            {
                CampaignSummaryDto withPostFx = WithPostFx(campaign,
                    Append(campaign.post_fx, postFx));
                if (encounterId == null)
                {
                    return withPostFx;
                }
                return WithEncounters(withPostFx, MapById(withPostFx.encounters, encounterId,
                    e => e.id, encounter => WithEncounterPostFx(encounter,
                        Append(encounter.post_fx, CopyPostFx(postFx)))));
            });
        }

        /// <summary>
        /// With no characterId, this creates a character, and with an encounterId it also adds a
        /// copy to that encounter. With a characterId, it overwrites the campaign entry and every
        /// encounter copy with that id.
        /// </summary>
        internal void SaveCharacter(string campaignId, string characterId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> person, IReadOnlyList<CampaignItemDto> equipment,
            EquippableGroupDto preset = null, string encounterId = null)
        {
            // Fresh item ids are taken before the branch, so each save gives person and equipment
            // items new ids, and the numbers are used up even when the campaign is missing.
            List<CampaignItemDto> freshPerson = FreshItems(person);
            List<CampaignItemDto> freshEquipment = FreshItems(equipment);
            if (string.IsNullOrEmpty(characterId))
            {
                string newId = $"char-new-{_nextId}";
                _nextId++;
                MutateCampaign(campaignId, campaign =>
                {
                    var character = new CampaignCharacterDto
                    {
                        id = newId,
                        name = ResolveNewName(name, campaign.characters, c => c.name, "Character"),
                        icon_url = iconUrl,
                        person = freshPerson,
                        equipment = freshEquipment,
                        preset = preset,
                    };
                    CampaignSummaryDto withCharacter = WithCharacters(campaign,
                        Append(campaign.characters, character));
                    if (encounterId == null)
                    {
                        return withCharacter;
                    }
                    return WithEncounters(withCharacter, MapById(withCharacter.encounters, encounterId,
                        e => e.id, encounter => WithEncounterCharacters(encounter,
                            Append(encounter.characters, CopyCharacter(character)))));
                });
                return;
            }
            // When overwriting, a blank name, null iconUrl and null preset keep the old values.
            // person and equipment are always replaced, so passing null leaves them empty.
            string trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            MutateCampaign(campaignId, campaign =>
            {
                CampaignSummaryDto stamped = WithCharacters(campaign,
                    MapById(campaign.characters, characterId, c => c.id,
                        c => new CampaignCharacterDto
                        {
                            id = c.id,
                            name = trimmed ?? c.name,
                            icon_url = iconUrl ?? c.icon_url,
                            person = freshPerson,
                            equipment = freshEquipment,
                            preset = preset ?? c.preset,
                        }));
                // encounterId plays no part in this branch: each encounter that holds characterId
                // gets the same new fields.
                return WithEncounters(stamped, MapEncounters(stamped.encounters,
                    encounter => WithEncounterCharacters(encounter, MapById(encounter.characters, characterId,
                        c => c.id, c => new CampaignCharacterDto
                        {
                            id = c.id,
                            name = trimmed ?? c.name,
                            icon_url = iconUrl ?? c.icon_url,
                            person = freshPerson,
                            equipment = freshEquipment,
                            preset = preset ?? c.preset,
                        }))));
            });
        }

        /// <summary>
        /// Same two paths as SaveCharacter, for stage sets: a new stage set when locationId is
        /// empty, otherwise an overwrite of the campaign entry and every encounter copy. Pieces and
        /// effects are replaced by fresh copies in both cases.
        /// </summary>
        internal void SaveStageSet(string campaignId, string locationId, string name, string iconUrl,
            IReadOnlyList<CampaignItemDto> location, IReadOnlyList<CampaignItemDto> effects,
            EquippableGroupDto preset = null, string encounterId = null)
        {
            List<CampaignItemDto> freshLocation = FreshItems(location);
            List<CampaignItemDto> freshEffects = FreshItems(effects);
            if (string.IsNullOrEmpty(locationId))
            {
                string newId = $"loc-new-{_nextId}";
                _nextId++;
                MutateCampaign(campaignId, campaign =>
                {
                    var stageSet = new CampaignLocationDto
                    {
                        id = newId,
                        name = ResolveNewName(name, campaign.locations, l => l.name, "Stage Set"),
                        icon_url = iconUrl,
                        location = freshLocation,
                        effects = freshEffects,
                        preset = preset,
                    };
                    CampaignSummaryDto withStageSet = WithLocations(campaign,
                        Append(campaign.locations, stageSet));
                    if (encounterId == null)
                    {
                        return withStageSet;
                    }
                    return WithEncounters(withStageSet, MapById(withStageSet.encounters, encounterId,
                        e => e.id, encounter => WithEncounterStageSet(encounter,
                            Append(encounter.stage_set, CopyLocation(stageSet)))));
                });
                return;
            }
            string trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            MutateCampaign(campaignId, campaign =>
            {
                CampaignSummaryDto stamped = WithLocations(campaign,
                    MapById(campaign.locations, locationId, l => l.id,
                        l => new CampaignLocationDto
                        {
                            id = l.id,
                            name = trimmed ?? l.name,
                            icon_url = iconUrl ?? l.icon_url,
                            location = freshLocation,
                            effects = freshEffects,
                            preset = preset ?? l.preset,
                        }));
                return WithEncounters(stamped, MapEncounters(stamped.encounters,
                    encounter => WithEncounterStageSet(encounter, MapById(encounter.stage_set, locationId,
                        l => l.id, l => new CampaignLocationDto
                        {
                            id = l.id,
                            name = trimmed ?? l.name,
                            icon_url = iconUrl ?? l.icon_url,
                            location = freshLocation,
                            effects = freshEffects,
                            preset = preset ?? l.preset,
                        }))));
            });
        }

        internal void SavePostFx(string campaignId, string postFxId, string name, string iconUrl,
            IReadOnlyList<CampaignPostFxSettingDto> settings, EquippableGroupDto preset = null,
            string encounterId = null)
        {
            // The settings list is not copied. Null becomes an empty array, and the given list is
            // shared by the campaign entry and every encounter copy.
            IReadOnlyList<CampaignPostFxSettingDto> resolvedSettings =
                settings ?? Array.Empty<CampaignPostFxSettingDto>();
            if (string.IsNullOrEmpty(postFxId))
            {
                string newId = $"postfx-new-{_nextId}";
                _nextId++;
                MutateCampaign(campaignId, campaign =>
                {
                    var postFx = new CampaignPostFxDto
                    {
                        id = newId,
                        name = ResolveNewName(name, campaign.post_fx, i => i.name, "PostFX"),
                        icon_url = iconUrl,
                        settings = resolvedSettings,
                        preset = preset,
                    };
                    CampaignSummaryDto withPostFx = WithPostFx(campaign,
                        Append(campaign.post_fx, postFx));
                    if (encounterId == null)
                    {
                        return withPostFx;
                    }
                    return WithEncounters(withPostFx, MapById(withPostFx.encounters, encounterId,
                        e => e.id, encounter => WithEncounterPostFx(encounter,
                            Append(encounter.post_fx, CopyPostFx(postFx)))));
                });
                return;
            }
            string trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            MutateCampaign(campaignId, campaign =>
            {
                CampaignSummaryDto stamped = WithPostFx(campaign,
                    MapById(campaign.post_fx, postFxId, i => i.id,
                        i => new CampaignPostFxDto
                        {
                            id = i.id,
                            name = trimmed ?? i.name,
                            icon_url = iconUrl ?? i.icon_url,
                            settings = resolvedSettings,
                            preset = preset ?? i.preset,
                        }));
                return WithEncounters(stamped, MapEncounters(stamped.encounters,
                    encounter => WithEncounterPostFx(encounter, MapById(encounter.post_fx, postFxId,
                        p => p.id, i => new CampaignPostFxDto
                        {
                            id = i.id,
                            name = trimmed ?? i.name,
                            icon_url = iconUrl ?? i.icon_url,
                            settings = resolvedSettings,
                            preset = preset ?? i.preset,
                        }))));
            });
        }

        /// <summary>
        /// A blank name falls back to the next "&lt;prefix&gt; n" within the given list; otherwise
        /// the name is trimmed. For example, an empty name with "PostFX 2" present gives "PostFX
        /// 3".
        /// </summary>
        private static string ResolveNewName<T>(string name, IReadOnlyList<T> existing,
            Func<T, string> nameOf, string prefix)
        {
            return string.IsNullOrWhiteSpace(name)
                ? $"{prefix} {NextSectionNumber(existing, nameOf, prefix)}"
                : name.Trim();
        }

        internal void AddEncounterCharacterFromCampaign(string campaignId, string encounterId, string characterId)
        {
            if (string.IsNullOrEmpty(encounterId) || string.IsNullOrEmpty(characterId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                CampaignCharacterDto source = FindById(campaign.characters, characterId, c => c.id);
                if (source == null)
                {
                    // An unknown character id returns the campaign unchanged. MutateCampaign still
                    // saves it and raises Changed.
                    return campaign;
                }
                // The encounter gets a new object with the roster entry's fields. Its person and
                // equipment lists and its preset are the same objects as the roster entry's.
                CampaignCharacterDto copy = CopyCharacter(source);
                return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    encounter =>
                    {
                        if (FindById(encounter.characters, copy.id, c => c.id) != null)
                        {
                            return encounter;
                        }
                        return WithEncounterCharacters(encounter, Append(encounter.characters, copy));
                    }));
            });
        }

        internal void AddEncounterStageSetFromCampaign(string campaignId, string encounterId, string locationId)
        {
            if (string.IsNullOrEmpty(encounterId) || string.IsNullOrEmpty(locationId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                // Same steps as AddEncounterCharacterFromCampaign, for stage sets: an unknown id
                // changes nothing, and a set the encounter already holds is not added twice.
                CampaignLocationDto source = FindById(campaign.locations, locationId, l => l.id);
                if (source == null)
                {
                    return campaign;
                }
                CampaignLocationDto copy = CopyLocation(source);
                return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    encounter =>
                    {
                        if (FindById(encounter.stage_set, copy.id, l => l.id) != null)
                        {
                            return encounter;
                        }
                        return WithEncounterStageSet(encounter, Append(encounter.stage_set, copy));
                    }));
            });
        }

        internal void AddEncounterPostFxFromCampaign(string campaignId, string encounterId, string postFxId)
        {
            if (string.IsNullOrEmpty(encounterId) || string.IsNullOrEmpty(postFxId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                // Same steps for post fx. The append goes through WithEncounterPostFx, which
                // recounts the clear index; the new item is not among the items above the clear
                // entry, so the index stays the same.
                CampaignPostFxDto source = FindById(campaign.post_fx, postFxId, p => p.id);
                if (source == null)
                {
                    return campaign;
                }
                CampaignPostFxDto copy = CopyPostFx(source);
                return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    encounter =>
                    {
                        if (FindById(encounter.post_fx, copy.id, p => p.id) != null)
                        {
                            return encounter;
                        }
                        return WithEncounterPostFx(encounter, Append(encounter.post_fx, copy));
                    }));
            });
        }

        internal void RemoveEncounterPostFx(string campaignId, string encounterId, string postFxId)
        {
            if (string.IsNullOrEmpty(encounterId) || string.IsNullOrEmpty(postFxId))
            {
                return;
            }
            // Removes the post fx from this encounter only; the campaign roster keeps it. The
            // clear index is recounted from the items that were above it.
            MutateCampaign(campaignId, campaign => WithEncounters(campaign,
                MapById(campaign.encounters, encounterId, e => e.id,
                    encounter => WithEncounterPostFx(encounter,
                        RemoveById(encounter.post_fx, postFxId, p => p.id)))));
        }

        /// <summary>
        /// A shallow copy: a new object with the same id, and the same list and preset objects as
        /// the source.
        /// </summary>
        private static CampaignCharacterDto CopyCharacter(CampaignCharacterDto source)
        {
            return new CampaignCharacterDto
            {
                id = source.id,
                name = source.name,
                icon_url = source.icon_url,
                person = source.person,
                equipment = source.equipment,
                preset = source.preset,
            };
        }

        private static CampaignLocationDto CopyLocation(CampaignLocationDto source)
        {
            return new CampaignLocationDto
            {
                id = source.id,
                name = source.name,
                icon_url = source.icon_url,
                location = source.location,
                effects = source.effects,
                preset = source.preset,
            };
        }

        private static CampaignPostFxDto CopyPostFx(CampaignPostFxDto source)
        {
            return new CampaignPostFxDto
            {
                id = source.id,
                name = source.name,
                icon_url = source.icon_url,
                settings = source.settings,
                preset = source.preset,
            };
        }

        /// <summary>
        /// Copies the saved_auras dictionary and each list in it, but the EquippableDto entries
        /// inside the lists are the same objects. A null list stays null and a null dictionary
        /// stays null. The id is replaced by the given one.
        /// </summary>
        private static EquippableGroupDto CloneSnapshot(EquippableGroupDto source, string id)
        {
            if (source == null)
            {
                return null;
            }
            Dictionary<string, List<EquippableDto>> savedAuras = null;
            if (source.saved_auras != null)
            {
                savedAuras = new Dictionary<string, List<EquippableDto>>(source.saved_auras.Count);
                foreach (KeyValuePair<string, List<EquippableDto>> saved in source.saved_auras)
                {
                    savedAuras[saved.Key] = saved.Value == null ? null : new List<EquippableDto>(saved.Value);
                }
            }
            return new EquippableGroupDto
            {
                name = source.name,
                type = source.type,
                id = id,
                url = source.url,
                created_date = source.created_date,
                saved_auras = savedAuras,
            };
        }

        /// <summary>
        /// Returns the first item whose id equals the given one, using ordinal string comparison. A
        /// null list or no match gives null, and a null id matches an item whose id is null.
        /// </summary>
        private static T FindById<T>(IReadOnlyList<T> items, string id, Func<T, string> idOf)
            where T : class
        {
            if (items != null)
            {
                foreach (T item in items)
                {
                    if (idOf(item) == id)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        private static List<EncounterDto> MapEncounters(IReadOnlyList<EncounterDto> encounters,
            Func<EncounterDto, EncounterDto> transform)
        {
            var result = new List<EncounterDto>(encounters != null ? encounters.Count : 0);
            if (encounters != null)
            {
                foreach (EncounterDto encounter in encounters)
                {
                    result.Add(transform(encounter));
                }
            }
            return result;
        }

        /// <summary>
        /// Every item gets "item-imp-n" with the next counter value, including when called from a
        /// save rather than an import, and keeps its name, icon and item_id. For example, two items
        /// with _nextId at 20 become item-imp-20 and item-imp-21, and the counter is left at 22.
        /// </summary>
        private List<CampaignItemDto> FreshItems(IReadOnlyList<CampaignItemDto> items)
        {
            var result = new List<CampaignItemDto>(items != null ? items.Count : 0);
            if (items != null)
            {
                foreach (CampaignItemDto source in items)
                {
                    result.Add(new CampaignItemDto
                    {
                        id = $"item-imp-{_nextId}",
                        name = source.name,
                        icon_url = source.icon_url,
                        item_id = source.item_id,
                    });
                    _nextId++;
                }
            }
            return result;
        }

        private string ImportName(string name, string fallback)
        {
            // Reads the counter without incrementing it, so the fallback name shares its number
            // with the next id to be minted.
            return string.IsNullOrWhiteSpace(name) ? $"{fallback} {_nextId}" : name.Trim();
        }

        private void SaveAndNotify()
        {
            // Saves first, then raises Changed. With no preferences, only the event is raised.
            _preferences?.SaveCampaigns(Campaigns);
            Changed?.Invoke();
        }

        /// <summary>
        /// Looks at ids at every level: campaigns, roster sections and their items, encounters and
        /// the sections they hold, chapters, and campaign post fx. It returns the largest trailing
        /// number plus one. Items inside encounter copies are not read, because only the ids of the
        /// copies are scanned.
        /// </summary>
        private static int NextIdFrom(IReadOnlyList<CampaignSummaryDto> campaigns)
        {
            int max = 0;
            void Scan(IEnumerable<ICampaignItem> items)
            {
                if (items == null)
                {
                    return;
                }
                foreach (ICampaignItem item in items)
                {
                    max = Math.Max(max, TrailingInt(item.id));
                }
            }
            if (campaigns == null)
            {
                return max + 1;
            }
            foreach (CampaignSummaryDto campaign in campaigns)
            {
                max = Math.Max(max, TrailingInt(campaign.id));
                if (campaign.characters != null)
                {
                    foreach (CampaignCharacterDto character in campaign.characters)
                    {
                        max = Math.Max(max, TrailingInt(character.id));
                        Scan(character.person);
                        Scan(character.equipment);
                    }
                }
                if (campaign.locations != null)
                {
                    foreach (CampaignLocationDto location in campaign.locations)
                    {
                        max = Math.Max(max, TrailingInt(location.id));
                        Scan(location.location);
                        Scan(location.effects);
                    }
                }
                if (campaign.encounters != null)
                {
                    foreach (EncounterDto encounter in campaign.encounters)
                    {
                        max = Math.Max(max, TrailingInt(encounter.id));
                        Scan(encounter.characters);
                        Scan(encounter.stage_set);
                        Scan(encounter.post_fx);
                    }
                }
                if (campaign.chapters != null)
                {
                    foreach (ChapterDto chapter in campaign.chapters)
                    {
                        max = Math.Max(max, TrailingInt(chapter.id));
                    }
                }
                Scan(campaign.post_fx);
            }
            return max + 1;
        }

        /// <summary>
        /// Parses what follows the last dash. "enc-new-12" gives 12, while "campaign-01-pfx1",
        /// "loc-" and "abc" give 0, so such ids do not raise the counter.
        /// </summary>
        private static int TrailingInt(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return 0;
            }
            int dash = id.LastIndexOf('-');
            if (dash < 0 || dash == id.Length - 1)
            {
                return 0;
            }
            return int.TryParse(id.Substring(dash + 1), out int number) ? number : 0;
        }

        /// <summary>
        /// Does nothing, with no save and no Changed, when the id is empty or no campaign has it,
        /// so callers need no checks of their own. Otherwise the transform's result takes the
        /// campaign's place in the same position. The store saves and notifies even if the
        /// transform returned the same object. If several campaigns had this id, each would be
        /// transformed.
        /// </summary>
        private void MutateCampaign(string campaignId,
            Func<CampaignSummaryDto, CampaignSummaryDto> transform)
        {
            if (string.IsNullOrEmpty(campaignId))
            {
                return;
            }
            var next = new List<CampaignSummaryDto>(Campaigns.Count);
            bool found = false;
            foreach (CampaignSummaryDto campaign in Campaigns)
            {
                if (campaign.id == campaignId)
                {
                    next.Add(transform(campaign));
                    found = true;
                }
                else
                {
                    next.Add(campaign);
                }
            }
            if (!found)
            {
                return;
            }
            Campaigns = next;
            SaveAndNotify();
        }

        /// <summary>
        /// Transforms every item with the id, not just the first, and passes the others through. A
        /// null list gives an empty list.
        /// </summary>
        private static IReadOnlyList<T> MapById<T>(IReadOnlyList<T> items, string id,
            Func<T, string> idOf, Func<T, T> transform)
        {
            var mapped = new List<T>(items != null ? items.Count : 0);
            if (items != null)
            {
                foreach (T item in items)
                {
                    mapped.Add(idOf(item) == id ? transform(item) : item);
                }
            }
            return mapped;
        }

        /// <summary>
        /// Each call uses one counter value for both the id and the default name.
        /// </summary>
        private CampaignItemDto NewItem(string prefix, string label)
        {
            var item = new CampaignItemDto
            {
                id = $"{prefix}-new-{_nextId}",
                name = $"{label} {_nextId}",
            };
            _nextId++;
            return item;
        }

        /// <summary>
        /// Always returns a new list, so the input, which other DTOs may share, is left as it was.
        /// A null input gives a one-item list.
        /// </summary>
        private static List<T> Append<T>(IReadOnlyList<T> list, T item)
        {
            var next = new List<T>(list == null ? 1 : list.Count + 1);
            if (list != null)
            {
                next.AddRange(list);
            }
            next.Add(item);
            return next;
        }

        /// <summary>
        /// Removes every item with the id, not just the first. A null list gives an empty list.
        /// </summary>
        private static List<T> RemoveById<T>(IReadOnlyList<T> list, string id, Func<T, string> idOf)
        {
            var next = new List<T>(list != null ? list.Count : 0);
            if (list != null)
            {
                foreach (T item in list)
                {
                    if (idOf(item) != id)
                    {
                        next.Add(item);
                    }
                }
            }
            return next;
        }

        /// <summary>
        /// Each With helper rebuilds its DTO field by field, with one field swapped. A field added
        /// to a DTO must be copied in every helper for that type, or it is reset on the next edit.
        /// </summary>
        private static CampaignSummaryDto WithCharacters(CampaignSummaryDto c,
            IReadOnlyList<CampaignCharacterDto> characters)
        {
            return new CampaignSummaryDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                notes = c.notes,
                characters = characters,
                locations = c.locations,
                encounters = c.encounters,
                post_fx = c.post_fx,
                chapters = c.chapters,
            };
        }

        private static CampaignSummaryDto WithLocations(CampaignSummaryDto c,
            IReadOnlyList<CampaignLocationDto> locations)
        {
            return new CampaignSummaryDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                notes = c.notes,
                characters = c.characters,
                locations = locations,
                encounters = c.encounters,
                post_fx = c.post_fx,
                chapters = c.chapters,
            };
        }

        private static CampaignSummaryDto WithEncounters(CampaignSummaryDto c,
            IReadOnlyList<EncounterDto> encounters)
        {
            return new CampaignSummaryDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                notes = c.notes,
                characters = c.characters,
                locations = c.locations,
                encounters = encounters,
                post_fx = c.post_fx,
                chapters = c.chapters,
            };
        }

        private static CampaignSummaryDto WithPostFx(CampaignSummaryDto c,
            IReadOnlyList<CampaignPostFxDto> postFx)
        {
            return new CampaignSummaryDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                notes = c.notes,
                characters = c.characters,
                locations = c.locations,
                encounters = c.encounters,
                post_fx = postFx,
                chapters = c.chapters,
            };
        }

        private static CampaignSummaryDto WithName(CampaignSummaryDto c, string name)
        {
            return new CampaignSummaryDto
            {
                id = c.id,
                name = name,
                icon_url = c.icon_url,
                notes = c.notes,
                characters = c.characters,
                locations = c.locations,
                encounters = c.encounters,
                post_fx = c.post_fx,
                chapters = c.chapters,
            };
        }

        private static CampaignSummaryDto WithNotes(CampaignSummaryDto c, string notes)
        {
            return new CampaignSummaryDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                notes = notes,
                characters = c.characters,
                locations = c.locations,
                encounters = c.encounters,
                post_fx = c.post_fx,
                chapters = c.chapters,
            };
        }

        private static CampaignSummaryDto WithChapters(CampaignSummaryDto c,
            IReadOnlyList<ChapterDto> chapters)
        {
            return new CampaignSummaryDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                notes = c.notes,
                characters = c.characters,
                locations = c.locations,
                encounters = c.encounters,
                post_fx = c.post_fx,
                chapters = chapters,
            };
        }

        private static ChapterDto WithChapterDetails(ChapterDto c, string name,
            string description, string notes)
        {
            return new ChapterDto
            {
                id = c.id,
                name = name,
                description = description,
                notes = notes,
            };
        }

        /// <summary>
        /// The encounter helpers copy post_fx_clear_index as it is. Only WithEncounterPostFx
        /// changes it.
        /// </summary>
        private static EncounterDto WithEncounterCharacters(EncounterDto e,
            IReadOnlyList<CampaignCharacterDto> characters)
        {
            return new EncounterDto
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
                post_fx_clear_index = e.post_fx_clear_index,
            };
        }

        private static EncounterDto WithEncounterStageSet(EncounterDto e,
            IReadOnlyList<CampaignLocationDto> stageSet)
        {
            return new EncounterDto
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
                post_fx_clear_index = e.post_fx_clear_index,
            };
        }

        private static EncounterDto WithEncounterPostFx(EncounterDto e,
            IReadOnlyList<CampaignPostFxDto> postFx)
        {
            // Used after adding or removing items. ClearIndexAfter moves the clear index along
            // with the items that were above it. The three-argument form below sets the index
            // directly, as MoveEncounterPostFx does.
            return WithEncounterPostFx(e, postFx, ClearIndexAfter(e, postFx));
        }

        private static EncounterDto WithEncounterPostFx(EncounterDto e,
            IReadOnlyList<CampaignPostFxDto> postFx, int? clearIndex)
        {
            return new EncounterDto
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
                post_fx_clear_index = clearIndex,
            };
        }

        /// The clear entry's index after a pile edit: the number of items that sat above it
        /// before the edit and remain in the rebuilt pile. An unset index stays unset.
        private static int? ClearIndexAfter(EncounterDto e, IReadOnlyList<CampaignPostFxDto> postFx)
        {
            // An unset index, or a missing old or new list, passes the old value through
            // unchanged.
            if (e.post_fx_clear_index == null || e.post_fx == null || postFx == null)
            {
                return e.post_fx_clear_index;
            }
            var previous = new HashSet<string>();
            // For example, pile [A, B, C] with clear index 2 has A and B above the clear entry.
            // Removing A gives [B, C] and index 1. Appending D gives [A, B, C, D] and keeps index
            // 2.
            for (int i = 0; i < e.post_fx_clear_index.Value && i < e.post_fx.Count; i++)
            {
                previous.Add(e.post_fx[i].id);
            }
            int above = 0;
            foreach (CampaignPostFxDto item in postFx)
            {
                if (previous.Contains(item.id))
                {
                    above++;
                }
            }
            return above;
        }

        private static EncounterDto WithEncounterIdentity(EncounterDto e, string id, string name)
        {
            // Keeps every other field, including the rosters and the clear index. Used for
            // encounter copies.
            return new EncounterDto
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
                post_fx_clear_index = e.post_fx_clear_index,
            };
        }

        private static EncounterDto WithEncounterChapter(EncounterDto e, string chapterId)
        {
            return new EncounterDto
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
                post_fx_clear_index = e.post_fx_clear_index,
            };
        }

        private static EncounterDto WithEncounterName(EncounterDto e, string name)
        {
            // Keeps description and notes, so a rename does not touch them.
            return WithEncounterDetails(e, name, e.description, e.notes);
        }

        private static EncounterDto WithEncounterDetails(EncounterDto e, string name,
            string description, string notes)
        {
            return new EncounterDto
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
                post_fx_clear_index = e.post_fx_clear_index,
            };
        }

        private static CampaignCharacterDto WithCharacterPerson(CampaignCharacterDto c,
            IReadOnlyList<CampaignItemDto> person)
        {
            return new CampaignCharacterDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                person = person,
                equipment = c.equipment,
                preset = c.preset,
            };
        }

        private static CampaignCharacterDto WithCharacterEquipment(CampaignCharacterDto c,
            IReadOnlyList<CampaignItemDto> equipment)
        {
            return new CampaignCharacterDto
            {
                id = c.id,
                name = c.name,
                icon_url = c.icon_url,
                person = c.person,
                equipment = equipment,
                preset = c.preset,
            };
        }

        private static CampaignCharacterDto WithCharacterName(CampaignCharacterDto c, string name)
        {
            return new CampaignCharacterDto
            {
                id = c.id,
                name = name,
                icon_url = c.icon_url,
                person = c.person,
                equipment = c.equipment,
                preset = c.preset,
            };
        }

        private static CampaignLocationDto WithLocationPieces(CampaignLocationDto l,
            IReadOnlyList<CampaignItemDto> location)
        {
            return new CampaignLocationDto
            {
                id = l.id,
                name = l.name,
                icon_url = l.icon_url,
                location = location,
                effects = l.effects,
                preset = l.preset,
            };
        }

        private static CampaignLocationDto WithLocationEffects(CampaignLocationDto l,
            IReadOnlyList<CampaignItemDto> effects)
        {
            return new CampaignLocationDto
            {
                id = l.id,
                name = l.name,
                icon_url = l.icon_url,
                location = l.location,
                effects = effects,
                preset = l.preset,
            };
        }

        private static CampaignLocationDto WithLocationName(CampaignLocationDto l, string name)
        {
            return new CampaignLocationDto
            {
                id = l.id,
                name = name,
                icon_url = l.icon_url,
                location = l.location,
                effects = l.effects,
                preset = l.preset,
            };
        }

        /// <summary>
        /// Data for a store with nothing saved: one filled campaign and one empty one. The
        /// encounters hold the same character and stage set objects as the campaign rosters, in
        /// line with the shared-id scheme. Stage Set 3 and the three post fx are in no encounter.
        /// The largest trailing number here is 3, from "char-3" and "set-3", so _nextId starts at
        /// 4.
        /// </summary>
        private static List<CampaignSummaryDto> Seed()
        {
            var character1 = new CampaignCharacterDto
            {
                id = "char-1",
                name = "Character 1",
                person = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "char-1-p1", name = "Body" },
                },
                equipment = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "char-1-e1", name = "Sword" },
                    new CampaignItemDto { id = "char-1-e2", name = "Shield" },
                },
            };
            var character2 = new CampaignCharacterDto
            {
                id = "char-2",
                name = "Character 2",
                person = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "char-2-p1", name = "Body" },
                },
                equipment = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "char-2-e1", name = "Staff" },
                },
            };
            var character3 = new CampaignCharacterDto
            {
                id = "char-3",
                name = "Character 3",
                person = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "char-3-p1", name = "Body" },
                },
                equipment = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "char-3-e1", name = "Bow" },
                },
            };
            var stageSet1 = new CampaignLocationDto
            {
                id = "set-1",
                name = "Stage Set 1",
                location = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "set-1-l1", name = "Backdrop" },
                },
                effects = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "set-1-fx1", name = "Fog" },
                    new CampaignItemDto { id = "set-1-fx2", name = "Torchlight" },
                },
            };
            var stageSet2 = new CampaignLocationDto
            {
                id = "set-2",
                name = "Stage Set 2",
                location = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "set-2-l1", name = "Backdrop" },
                },
                effects = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "set-2-fx1", name = "Rain" },
                },
            };
            var stageSet3 = new CampaignLocationDto
            {
                id = "set-3",
                name = "Stage Set 3",
                location = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "set-3-l1", name = "Backdrop" },
                },
                effects = new List<CampaignItemDto>
                {
                    new CampaignItemDto { id = "set-3-fx1", name = "Mist" },
                },
            };
            var encounter01 = new EncounterDto
            {
                id = "enc-01",
                name = "Encounter 01",
                characters = new List<CampaignCharacterDto> { character1, character2 },
                stage_set = new List<CampaignLocationDto> { stageSet1 },
                post_fx = Array.Empty<CampaignPostFxDto>(),
            };
            var encounter02 = new EncounterDto
            {
                id = "enc-02",
                name = "Encounter 02",
                characters = new List<CampaignCharacterDto> { character3 },
                stage_set = new List<CampaignLocationDto> { stageSet2 },
                post_fx = Array.Empty<CampaignPostFxDto>(),
            };
            var campaign1 = new CampaignSummaryDto
            {
                id = "campaign-01",
                name = "Campaign 01",
                characters = new List<CampaignCharacterDto> { character1, character2, character3 },
                locations = new List<CampaignLocationDto> { stageSet1, stageSet2, stageSet3 },
                encounters = new List<EncounterDto> { encounter01, encounter02 },
                post_fx = new List<CampaignPostFxDto>
                {
                    new CampaignPostFxDto
                    {
                        id = "campaign-01-pfx1",
                        name = "PostFX 1",
                        settings = new List<CampaignPostFxSettingDto>
                        {
                            new CampaignPostFxSettingDto { label = "Bloom", value = "Intensity 4.2" },
                            new CampaignPostFxSettingDto { label = "Distortion", value = "Intensity 0.6" },
                            new CampaignPostFxSettingDto { label = "Vignette", value = "Intensity 0.35" },
                        },
                    },
                    new CampaignPostFxDto
                    {
                        id = "campaign-01-pfx2",
                        name = "PostFX 2",
                        settings = Array.Empty<CampaignPostFxSettingDto>(),
                    },
                    new CampaignPostFxDto
                    {
                        id = "campaign-01-pfx3",
                        name = "PostFX 3",
                        settings = Array.Empty<CampaignPostFxSettingDto>(),
                    },
                },
            };
            var campaign2 = new CampaignSummaryDto
            {
                id = "campaign-02",
                name = "Campaign 02",
                characters = new List<CampaignCharacterDto>(),
                locations = new List<CampaignLocationDto>(),
                encounters = new List<EncounterDto>(),
                post_fx = new List<CampaignPostFxDto>(),
            };
            return new List<CampaignSummaryDto> { campaign1, campaign2 };
        }
    }
}
