/*
 * Builds new versions of a campaign summary when characters, stage-set locations and
 * post-processing entries are added, edited or forked. Each nested scope class holds the values
 * one edit needs and exposes ApplyToCampaign, which returns a CampaignSummaryDto built through the
 * With*, MapById, Append and ReplaceById helpers. The same entries appear both in the campaign's
 * own lists and inside encounters, so each edit rewrites the campaign list first and then the
 * encounter lists. AddLocationScope and AddPostFxScope take their values from an update scope held
 * in outer.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Campaign
{
    public sealed partial class CampaignStore
    {
        private sealed partial class ho
        {
            /// <summary>
            /// Creates a character from newId and the values in bkc and appends it to the
            /// campaign's characters. When bkc.encounterId is set, it also appends the character,
            /// passed through CopyCharacter, to that one encounter's characters.
            /// </summary>
            internal CampaignSummaryDto ApplyToCampaign(CampaignSummaryDto campaign)
            {
                CampaignCharacterDto character = new CampaignCharacterDto
                {
                    id = newId,
                    name = ResolveNewName(bkc.name, campaign.characters, (CampaignCharacterDto c) => c.name, "Character"),
                    icon_url = bkc.iconUrl,
                    person = bkc.freshPerson,
                    equipment = bkc.freshEquipment,
                    preset = bkc.preset,
                };
                CampaignSummaryDto b = WithCharacters(campaign, Append(campaign.characters, character));
                // A null encounterId means the character joins only the campaign roster and no
                // encounter.
                if (bkc.encounterId != null)
                {
                    return WithEncounters(b, MapById(b.encounters, bkc.encounterId, (EncounterDto e) => e.id, (EncounterDto enc) => {
                        return WithEncounterCharacters(enc, Append(enc.characters, CopyCharacter(character)));
                    }));
                }
                return b;
            }
        }
        /// <summary>
        /// Holds the arguments of one stage-set edit. A null trimmed, iconUrl or preset keeps the
        /// stored value, while location and effects are always replaced by freshLocation and
        /// freshEffects.
        /// </summary>
        private sealed class UpdateLocationScope
        {
            public string name;
            public string iconUrl;
            public List<CampaignItemDto> freshLocation;
            public List<CampaignItemDto> freshEffects;
            public EquippableGroupDto preset;
            public string encounterId;
            public string trimmed;
            public string locationId;
            public Func<EncounterDto, EncounterDto> encounterUpdater;

            internal CampaignLocationDto UpdateLocation(CampaignLocationDto l)
            {
                // Example: with trimmed null and l.name "Harbor" the rebuilt entry keeps "Harbor";
                // with trimmed "Dock" it becomes "Dock". The id is carried over, so later lookups
                // by locationId still match.
                return new CampaignLocationDto {
                    id = l.id,
                    name = (trimmed ?? l.name),
                    icon_url = (iconUrl ?? l.icon_url),
                    location = freshLocation,
                    effects = freshEffects,
                    preset = (preset ?? l.preset)
                };
            }

            internal CampaignSummaryDto ApplyToCampaign(CampaignSummaryDto campaign)
            {
                // The campaign's own locations list is rewritten first, and then the encounters
                // list is passed through MapEncounters with UpdateEncounter.
                CampaignSummaryDto i = WithLocations(campaign, MapById(campaign.locations, locationId, (CampaignLocationDto l) => l.id, UpdateLocation));
                // The ??= pattern creates the UpdateEncounter delegate once per scope and reuses
                // it on later calls.
                return WithEncounters(i, MapEncounters(i.encounters, encounterUpdater ?? (encounterUpdater = UpdateEncounter)));
            }

            internal EncounterDto UpdateEncounter(EncounterDto enc)
            {
                // Inside an encounter the location sits in stage_set and is matched by the same
                // locationId.
                return WithEncounterStageSet(enc, MapById(enc.stage_set, locationId, (CampaignLocationDto l) => l.id, UpdateLocation));
            }
        }
        /// <summary>
        /// Adds a stage set using the name, icon, lists, preset and encounter held in outer. The
        /// raw outer.name goes to ResolveNewName together with the existing location names and
        /// "Stage Set" as the default label.
        /// </summary>
        private sealed class AddLocationScope
        {
            public string newId;
            public CampaignStore.UpdateLocationScope outer;

            internal CampaignSummaryDto ApplyToCampaign(CampaignSummaryDto campaign)
            {
                CampaignLocationDto stageSet = new CampaignLocationDto
                {
                    id = newId,
                    name = ResolveNewName(outer.name, campaign.locations, (CampaignLocationDto l) => l.name, "Stage Set"),
                    icon_url = outer.iconUrl,
                    location = outer.freshLocation,
                    effects = outer.freshEffects,
                    preset = outer.preset,
                };
                CampaignSummaryDto b = WithLocations(campaign, Append(campaign.locations, stageSet));
                // With an encounterId, the new entry is also appended to that encounter's
                // stage_set after passing through CopyLocation.
                if (outer.encounterId != null)
                {
                    return WithEncounters(b, MapById(b.encounters, outer.encounterId, (EncounterDto e) => e.id, (EncounterDto enc) => {
                        return WithEncounterStageSet(enc, Append(enc.stage_set, CopyLocation(stageSet)));
                    }));
                }
                return b;
            }
        }
        /// <summary>
        /// Post-processing counterpart of UpdateLocationScope: a null trimmed, iconUrl or preset
        /// keeps the stored value, and settings is always replaced by resolvedSettings.
        /// </summary>
        private sealed class UpdatePostFxScope
        {
            public string name;
            public string iconUrl;
            public IReadOnlyList<CampaignPostFxSettingDto> resolvedSettings;
            public EquippableGroupDto preset;
            public string encounterId;
            public string trimmed;
            public string postFxId;
            public Func<EncounterDto, EncounterDto> encounterUpdater;

            internal CampaignPostFxDto UpdatePostFx(CampaignPostFxDto i)
            {
                return new CampaignPostFxDto {
                    id = i.id,
                    name = (trimmed ?? i.name),
                    icon_url = (iconUrl ?? i.icon_url),
                    settings = resolvedSettings,
                    preset = (preset ?? i.preset)
                };
            }

            internal CampaignSummaryDto ApplyToCampaign(CampaignSummaryDto campaign)
            {
                // Campaign post_fx is rewritten first, then the encounters through MapEncounters
                // with the cached UpdateEncounter delegate.
                CampaignSummaryDto i = WithPostFx(campaign, MapById(campaign.post_fx, postFxId, (CampaignPostFxDto p) => p.id, UpdatePostFx));
                return WithEncounters(i, MapEncounters(i.encounters, encounterUpdater ?? (encounterUpdater = UpdateEncounter)));
            }

            internal EncounterDto UpdateEncounter(EncounterDto enc)
            {
                return WithEncounterPostFx(enc, MapById(enc.post_fx, postFxId, (CampaignPostFxDto p) => p.id, UpdatePostFx));
            }
        }
        /// <summary>
        /// Adds a post-processing entry from the values in outer. When outer.encounterId is set,
        /// the entry is also appended to that encounter after passing through CopyPostFx.
        /// </summary>
        private sealed class AddPostFxScope
        {
            public string newId;
            public CampaignStore.UpdatePostFxScope outer;

            internal CampaignSummaryDto ApplyToCampaign(CampaignSummaryDto campaign)
            {
                CampaignPostFxDto postFx = new CampaignPostFxDto
                {
                    id = newId,
                    name = ResolveNewName(outer.name, campaign.post_fx, (CampaignPostFxDto i) => i.name, "PostFX"),
                    icon_url = outer.iconUrl,
                    settings = outer.resolvedSettings,
                    preset = outer.preset,
                };
                CampaignSummaryDto b = WithPostFx(campaign, Append(campaign.post_fx, postFx));
                if (outer.encounterId != null)
                {
                    return WithEncounters(b, MapById(b.encounters, outer.encounterId, (EncounterDto e) => e.id, (EncounterDto enc) =>
                    {
                        return WithEncounterPostFx(enc, (IReadOnlyList<CampaignPostFxDto>)Append(enc.post_fx, CopyPostFx(postFx)));
                    }));
                }
                return b;
            }
        }
        /// <summary>
        /// Forks an encounter's post-processing entry. A new entry with newId is appended to the
        /// campaign list, and in the encounter matching encounterId the entry with postFxId is
        /// swapped for a copy of the new one, so that encounter points to the fork.
        /// </summary>
        private sealed class ForkPostFxScope
        {
            public string newId;
            public string name;
            public string iconUrl;
            public IReadOnlyList<CampaignPostFxSettingDto> settings;
            public EquippableGroupDto preset;
            public string encounterId;
            public string postFxId;

            internal CampaignSummaryDto ApplyToCampaign(CampaignSummaryDto campaign)
            {
                CampaignPostFxDto item = new CampaignPostFxDto
                {
                    id = newId,
                    name = ResolveNewName(name, campaign.post_fx, (CampaignPostFxDto i) => i.name, "PostFX"),
                    icon_url = iconUrl,
                    settings = (settings ?? Array.Empty<CampaignPostFxSettingDto>()),
                    preset = preset,
                };
                CampaignSummaryDto a = WithPostFx(campaign, Append(campaign.post_fx, item));
                return WithEncounters(a, MapById<EncounterDto>(a.encounters, encounterId, (EncounterDto e) => e.id, (EncounterDto enc) =>
                {
                    // post_fx_clear_index is passed through unchanged, so the encounter keeps it
                    // after the swap.
                    return WithEncounterPostFx(enc, (IReadOnlyList<CampaignPostFxDto>)ReplaceById<CampaignPostFxDto>(enc.post_fx, postFxId, (CampaignPostFxDto p) => p.id, CopyPostFx(item)), enc.post_fx_clear_index);
                }));
            }
        }
        /// <summary>
        /// Pairs a post-processing entry with its fork scope. UpdateEncounter swaps the entry with
        /// id outer.postFxId in an encounter for a copy of postFx and keeps post_fx_clear_index.
        /// </summary>
        private sealed class ForkPostFxEncounterScope
        {
            public CampaignPostFxDto postFx;
            public CampaignStore.ForkPostFxScope outer;

            internal EncounterDto UpdateEncounter(EncounterDto enc)
            {
                return WithEncounterPostFx(enc, (IReadOnlyList<CampaignPostFxDto>)ReplaceById(enc.post_fx, outer.postFxId, (CampaignPostFxDto p) => p.id, CopyPostFx(postFx)), enc.post_fx_clear_index);
            }
        }
    }
}
