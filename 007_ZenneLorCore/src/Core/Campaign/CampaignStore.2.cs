using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Outfits;
using Newtonsoft.Json;

namespace VelvoVo.ZenneLor.Core.Campaign
{
    /// <summary>
    /// In-memory CRUD for campaigns + characters and their child rosters (equipment & person,
    /// locations & effects), backed by <see cref="ICampaignPreferences"/>. Each mutation swaps in a
    /// fresh <see cref="CampaignSummaryDto"/> graph, and new entries get a local id.
    ///
    /// A section (<see cref="CampaignCharacterDto"/> / <see cref="CampaignLocationDto"/> / <see cref="CampaignPostFxDto"/>)
    /// keeps its id when it is added to an encounter. So <see cref="AddEncounterCharacterFromCampaign"/> /
    /// <see cref="AddEncounterStageSetFromCampaign"/> / <see cref="AddEncounterPostFxFromCampaign"/> leave the encounter
    /// unchanged when it already holds that section, and otherwise append a copy of it under the same id.
    ///
    /// Thread-safety: none — UI thread only.
    /// </summary>
    public sealed partial class CampaignStore
    {
        // --- Section mutations (stage-sets / post-fx authored on their own page) ----------------------
        // A section saved from an encounter is either that encounter's own version (its name marks it as
        // the encounter's version and no other encounter uses it) and is then saved in place, or it is
        // added to the campaign as a new section that the encounter then points at. A mutation that
        // resolves to a missing campaign changes nothing and skips the save/notify fan-out.

        /// <summary>
        /// Save a stage set straight onto an encounter. If it is that encounter's own version it is
        /// replaced IN PLACE under the SAME id; otherwise it is added to the campaign with a
        /// FRESH id and the encounter is pointed at it.
        /// </summary>
        internal void SaveStageSetForEncounter(string campaignId, string encounterId, string locationId,
            string name, string iconUrl, IReadOnlyList<CampaignItemDto> location,
            IReadOnlyList<CampaignItemDto> effects, EquippableGroupDto preset = null)
        {
            if (IsOwnEncounterVersion(campaignId, encounterId, locationId, c => c.locations, e => e.stage_set))
            {
                SaveStageSet(campaignId, locationId, name, iconUrl, location, effects, preset, null);
                return;
            }

            var newId = string.Format("loc-new-{0}", _nextId); _nextId++;
            var freshLocation = FreshItems(location);
            var freshEffects = FreshItems(effects);
            MutateCampaign(campaignId, campaign =>
            {
                var stageSet = new CampaignLocationDto
                {
                    id = newId,
                    name = ResolveNewName(name, campaign.locations, l => l.name, "Stage Set"),
                    icon_url = iconUrl, location = freshLocation, effects = freshEffects, preset = preset
                };
                var account = WithLocations(campaign, Append(campaign.locations, stageSet));
                return WithEncounters(account, MapById(account.encounters, encounterId, e => e.id,
                    enc => WithEncounterStageSet(enc, ReplaceById(enc.stage_set, locationId, l => l.id,
                        CopyLocation(stageSet)))));
            });
        }

        /// <summary>Save a post-fx straight onto an encounter — the same own-version split as stage sets.</summary>
        internal void SavePostFxForEncounter(string campaignId, string encounterId, string postFxId,
            string name, string iconUrl, IReadOnlyList<CampaignPostFxSettingDto> settings, EquippableGroupDto preset = null)
        {
            if (IsOwnEncounterVersion(campaignId, encounterId, postFxId, c => c.post_fx, e => e.post_fx))
            {
                SavePostFx(campaignId, postFxId, name, iconUrl, settings, preset, null);
                return;
            }

            var newId = string.Format("postfx-new-{0}", _nextId); _nextId++;
            MutateCampaign(campaignId, campaign =>
            {
                var postFx = new CampaignPostFxDto
                {
                    id = newId, name = ResolveNewName(name, campaign.post_fx, p => p.name, "Post FX"),
                    icon_url = iconUrl, settings = settings, preset = preset
                };
                var account = WithPostFx(campaign, Append(campaign.post_fx, postFx));
                return WithEncounters(account, MapById(account.encounters, encounterId, e => e.id,
                    enc => WithEncounterPostFx(enc, ReplaceById(enc.post_fx, postFxId, p => p.id,
                        CopyPostFx(postFx)))));
            });
        }

        // True when the section is the encounter's own version: its name marks it as that encounter's
        // version and no other encounter of the campaign holds it.
        private bool IsOwnEncounterVersion<T>(string campaignId, string encounterId, string itemId,
            Func<CampaignSummaryDto, IReadOnlyList<T>> rosterOf, Func<EncounterDto, IReadOnlyList<T>> itemsOf)
            where T : class, ICampaignItem
        {
            var campaign = FindById(Campaigns, campaignId, c => c.id);
            var encounter = FindById(campaign?.encounters, encounterId, e => e.id);
            var item = FindById(campaign == null ? null : rosterOf(campaign), itemId, i => i.id);
            if (encounter == null || item == null || !IsEncounterVersionName(item.name, encounter.name))
            {
                return false;
            }
            foreach (var other in campaign.encounters)
            {
                if (other.id != encounterId && FindById(itemsOf(other), itemId, i => i.id) != null)
                {
                    return false;
                }
            }
            return true;
        }

        private static string ResolveNewName<T>(string name, IReadOnlyList<T> existing, Func<T, string> nameOf, string prefix)
        {
            return string.IsNullOrWhiteSpace(name)
                ? prefix + " " + NextSectionNumber(existing, nameOf, prefix)
                : name.Trim();
        }

        // --- Encounter rosters: add a campaign section under its own id ---------------------------------

        internal void AddEncounterCharacterFromCampaign(string campaignId, string encounterId, string characterId)
        {
            if (string.IsNullOrEmpty(encounterId) || string.IsNullOrEmpty(characterId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
            {
                var source = FindById(campaign.characters, characterId, c => c.id);
                if (source == null)
                {
                    return campaign;
                }
                var copy = CopyCharacter(source);
                return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    enc => FindById(enc.characters, copy.id, c => c.id) == null
                        ? WithEncounterCharacters(enc, Append(enc.characters, copy))
                        : enc));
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
                var source = FindById(campaign.locations, locationId, l => l.id);
                if (source == null)
                {
                    return campaign;
                }
                var copy = CopyLocation(source);
                return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    enc => FindById(enc.stage_set, copy.id, l => l.id) == null
                        ? WithEncounterStageSet(enc, Append(enc.stage_set, copy))
                        : enc));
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
                var source = FindById(campaign.post_fx, postFxId, p => p.id);
                if (source == null)
                {
                    return campaign;
                }
                var copy = CopyPostFx(source);
                return WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    enc => FindById(enc.post_fx, copy.id, p => p.id) == null
                        ? WithEncounterPostFx(enc, Append(enc.post_fx, copy))
                        : enc));
            });
        }

        internal void RemoveEncounterPostFx(string campaignId, string encounterId, string postFxId)
        {
            if (string.IsNullOrEmpty(encounterId) || string.IsNullOrEmpty(postFxId))
            {
                return;
            }
            MutateCampaign(campaignId, campaign =>
                WithEncounters(campaign, MapById(campaign.encounters, encounterId, e => e.id,
                    enc => WithEncounterPostFx(enc, RemoveById(enc.post_fx, postFxId, p => p.id)))));
        }

        // --- Copies ----------------------------------------------------------------------------------

        private static CampaignCharacterDto CopyCharacter(CampaignCharacterDto source)
        {
            return new CampaignCharacterDto
            {
                id = source.id, name = source.name, icon_url = source.icon_url,
                person = source.person, equipment = source.equipment, preset = source.preset
            };
        }

        private static CampaignLocationDto CopyLocation(CampaignLocationDto source)
        {
            return new CampaignLocationDto
            {
                id = source.id, name = source.name, icon_url = source.icon_url,
                location = source.location, effects = source.effects, preset = source.preset
            };
        }

        private static CampaignPostFxDto CopyPostFx(CampaignPostFxDto source)
        {
            return new CampaignPostFxDto
            {
                id = source.id, name = source.name, icon_url = source.icon_url,
                settings = source.settings, preset = source.preset
            };
        }

        private static EquippableGroupDto CloneSnapshot(EquippableGroupDto source, string id)
        {
            if (source == null)
            {
                return null;
            }
            Dictionary<string, List<EquippableDto>> auras = null;
            if (source.saved_auras != null)
            {
                auras = new Dictionary<string, List<EquippableDto>>(source.saved_auras.Count);
                foreach (var pair in source.saved_auras)
                {
                    auras[pair.Key] = pair.Value == null ? null : new List<EquippableDto>(pair.Value);
                }
            }
            return new EquippableGroupDto
            {
                name = source.name, type = source.type, id = id, url = source.url,
                created_date = source.created_date, saved_auras = auras
            };
        }

        private static T FindById<T>(IReadOnlyList<T> items, string id, Func<T, string> idOf) where T : class
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (idOf(item) == id)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        private static List<EncounterDto> MapEncounters(IReadOnlyList<EncounterDto> encounters, Func<EncounterDto, EncounterDto> transform)
        {
            var list = new List<EncounterDto>(encounters != null ? encounters.Count : 0);
            if (encounters != null)
            {
                foreach (var encounter in encounters)
                {
                    list.Add(transform(encounter));
                }
            }
            return list;
        }

        // Copies every item under a fresh local id, keeping its name, icon and item reference.
        private List<CampaignItemDto> FreshItems(IReadOnlyList<CampaignItemDto> items)
        {
            var list = new List<CampaignItemDto>(items != null ? items.Count : 0);
            if (items != null)
            {
                foreach (var item in items)
                {
                    list.Add(new CampaignItemDto { id = string.Format("item-imp-{0}", _nextId), name = item.name, icon_url = item.icon_url, item_id = item.item_id });
                    _nextId++;
                }
            }
            return list;
        }

        private string ImportName(string name, string fallback)
        {
            return string.IsNullOrWhiteSpace(name) ? fallback + " " + _nextId : name.Trim();
        }

        private void SaveAndNotify()
        {
            _preferences?.SaveCampaigns(Campaigns);
            Changed?.Invoke();
        }

        // Next free id past every trailing "-<number>" id already loaded: the highest so far,
        // plus one, so a newly minted id never collides with a loaded one.
        private static int NextIdFrom(IReadOnlyList<CampaignSummaryDto> campaigns)
        {
            int max = 0;
            if (campaigns == null)
            {
                return max + 1;
            }
            foreach (var c in campaigns)
            {
                max = Math.Max(max, TrailingInt(c.id));
                if (c.characters != null)
                {
                    foreach (var ch in c.characters)
                    {
                        max = Math.Max(max, TrailingInt(ch.id));
                        Scan(ch.person);
                        Scan(ch.equipment);
                    }
                }
                if (c.locations != null)
                {
                    foreach (var l in c.locations)
                    {
                        max = Math.Max(max, TrailingInt(l.id));
                        Scan(l.location);
                        Scan(l.effects);
                    }
                }
                if (c.encounters != null)
                {
                    foreach (var enc in c.encounters)
                    {
                        max = Math.Max(max, TrailingInt(enc.id));
                        Scan(enc.characters);
                        Scan(enc.stage_set);
                        Scan(enc.post_fx);
                    }
                }
                if (c.chapters != null)
                {
                    foreach (var ch in c.chapters)
                    {
                        max = Math.Max(max, TrailingInt(ch.id));
                    }
                }
                Scan(c.post_fx);
            }
            return max + 1;

            void Scan(IEnumerable<ICampaignItem> items)
            {
                if (items == null)
                {
                    return;
                }
                foreach (var i in items)
                {
                    max = Math.Max(max, TrailingInt(i.id));
                }
            }
        }

        /// <summary>
        /// The integer after the last '-' in <paramref name="id"/> (so "char-7" / "camp-3" → 7 / 3),
        /// or 0 if it doesn't end in a number.
        /// </summary>
        private static int TrailingInt(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return 0;
            }
            int cut = id.LastIndexOf('-');
            if (cut < 0 || cut == id.Length - 1)
            {
                return 0;
            }
            int n;
            return int.TryParse(id.Substring(cut + 1), out n) ? n : 0;
        }

        // Every mutation is a no-op when the campaign ISN'T here, instead of throwing —
        // so a Controller can't crash on a stale id.

        private void MutateCampaign(string campaignId, Func<CampaignSummaryDto, CampaignSummaryDto> transform)
        {
            if (string.IsNullOrEmpty(campaignId))
            {
                return;
            }
            var updated = new List<CampaignSummaryDto>(Campaigns.Count);
            bool found = false;
            foreach (var campaign in Campaigns)
            {
                if (campaign.id == campaignId) { updated.Add(transform(campaign)); found = true; }
                else { updated.Add(campaign); }
            }
            if (!found)
            {
                return; // nothing to change → no enqueued save, no view refresh
            }
            Campaigns = updated;
            SaveAndNotify();
        }

        private static IReadOnlyList<T> MapById<T>(IReadOnlyList<T> items, string id, Func<T, string> idOf, Func<T, T> transform)
        {
            var list = new List<T>(items != null ? items.Count : 0);
            if (items != null)
            {
                foreach (var item in items)
                {
                    list.Add(idOf(item) == id ? transform(item) : item);
                }
            }
            return list;
        }

        // Fresh local id + counter bump; the name is "<label> <n>".
        private CampaignItemDto NewItem(string prefix, string label)
        {
            var dto = new CampaignItemDto { id = string.Format("{0}-new-{1}", prefix, _nextId) };
            dto.name = label + " " + _nextId;
            _nextId++;
            return dto;
        }

        private static List<T> Append<T>(IReadOnlyList<T> list, T item)
        {
            var copy = new List<T>(list != null ? list.Count + 1 : 1);
            if (list != null)
            {
                copy.AddRange(list);
            }
            copy.Add(item);
            return copy;
        }

        private static List<T> ReplaceById<T>(IReadOnlyList<T> list, string id, Func<T, string> idOf, T replacement)
        {
            var copy = new List<T>(list != null ? list.Count + 1 : 1);
            bool replaced = false;
            if (list != null)
            {
                foreach (var item in list)
                {
                    bool hit = !replaced && idOf(item) == id;
                    copy.Add(hit ? replacement : item);
                    replaced |= hit;
                }
            }
            if (!replaced)
            {
                copy.Add(replacement); // id not present yet → effectively an add
            }
            return copy;
        }

        private static List<T> RemoveById<T>(IReadOnlyList<T> list, string id, Func<T, string> idOf)
        {
            var copy = new List<T>(list != null ? list.Count : 0);
            if (list != null)
            {
                foreach (var item in list)
                {
                    if (idOf(item) != id)
                    {
                        copy.Add(item);
                    }
                }
            }
            return copy;
        }

        private static CampaignSummaryDto WithCharacters(CampaignSummaryDto c, IReadOnlyList<CampaignCharacterDto> characters)
        {
            return new CampaignSummaryDto
            {
                id = c.id, name = c.name, icon_url = c.icon_url, notes = c.notes, characters = characters,
                locations = c.locations, encounters = c.encounters, post_fx = c.post_fx, chapters = c.chapters
            };
        }

        private static CampaignSummaryDto WithLocations(CampaignSummaryDto c, IReadOnlyList<CampaignLocationDto> locations)
        {
            return new CampaignSummaryDto
            {
                id = c.id, name = c.name, icon_url = c.icon_url, notes = c.notes, characters = c.characters,
                locations = locations, encounters = c.encounters, post_fx = c.post_fx, chapters = c.chapters
            };
        }

        private static CampaignSummaryDto WithEncounters(CampaignSummaryDto c, IReadOnlyList<EncounterDto> encounters)
        {
            return new CampaignSummaryDto
            {
                id = c.id, name = c.name, icon_url = c.icon_url, notes = c.notes, characters = c.characters,
                locations = c.locations, encounters = encounters, post_fx = c.post_fx, chapters = c.chapters
            };
        }

        private static CampaignSummaryDto WithPostFx(CampaignSummaryDto c, IReadOnlyList<CampaignPostFxDto> postFx)
        {
            return new CampaignSummaryDto
            {
                id = c.id, name = c.name, icon_url = c.icon_url, notes = c.notes, characters = c.characters,
                locations = c.locations, encounters = c.encounters, post_fx = postFx, chapters = c.chapters
            };
        }
    }
}
