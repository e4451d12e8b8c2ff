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
                var updated = WithLocations(campaign, Append(campaign.locations, stageSet));
                return WithEncounters(updated, MapById(updated.encounters, encounterId, e => e.id,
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
                var updated = WithPostFx(campaign, Append(campaign.post_fx, postFx));
                return WithEncounters(updated, MapById(updated.encounters, encounterId, e => e.id,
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

        // --- Encounter rosters: add a campaign section under its own id ---------------------------------

        // --- Copies ----------------------------------------------------------------------------------

        // Copies every item under a fresh local id, keeping its name, icon and item reference.

        // Next free id past every trailing "-<number>" id already loaded: the highest so far,
        // plus one, so a newly minted id never collides with a loaded one.

        // Every mutation is a no-op when the campaign ISN'T here, instead of throwing —
        // so a Controller can't crash on a stale id.

        // Fresh local id + counter bump; the name is "<label> <n>".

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

    }
}
