using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Campaign {
    public sealed partial class CampaignStore {
        internal void MoveEncounterCharacter(string campaignId, string encounterId, int from, int to) {
            if (!CanMove(FindEncounter(campaignId, encounterId)?.characters?.Count ?? 0, from, to)) return;
            MutateCampaign(campaignId, campaign => WithEncounters(campaign, MapById(
                campaign.encounters, encounterId, (EncounterDto e) => e.id,
                enc => WithEncounterCharacters(enc, Move(enc.characters, from, to)))));
        }

        internal void MoveEncounterStageSet(string campaignId, string encounterId, int from, int to) {
            if (!CanMove(FindEncounter(campaignId, encounterId)?.stage_set?.Count ?? 0, from, to)) return;
            MutateCampaign(campaignId, campaign => WithEncounters(campaign, MapById(
                campaign.encounters, encounterId, (EncounterDto e) => e.id,
                enc => WithEncounterStageSet(enc, Move(enc.stage_set, from, to)))));
        }

        internal void MoveEncounterPostFx(string campaignId, string encounterId, int from, int to) {
            var encounter = FindEncounter(campaignId, encounterId);
            if (encounter == null || !CanMove((encounter.post_fx?.Count ?? 0) + 1, from, to)) return;
            MutateCampaign(campaignId, campaign => WithEncounters(campaign, MapById(
                campaign.encounters, encounterId, (EncounterDto e) => e.id, enc => {
                var fx = new List<CampaignPostFxDto>();
                if (enc.post_fx != null) fx.AddRange(enc.post_fx);
                fx.Insert(EncounterClearIndex(enc), null);
                var moved = Move(fx, from, to);
                int marker = moved.IndexOf(null);
                moved.RemoveAt(marker);
                return WithEncounterPostFx(enc, moved, marker);
            })));
        }

        public static int EncounterClearIndex(EncounterDto encounter) {
            int length = encounter?.post_fx?.Count ?? 0;
            return Math.Min(encounter?.post_fx_clear_index ?? length, length);
        }

        private EncounterDto FindEncounter(string campaignId, string encounterId) =>
            FindById(FindById(Campaigns, campaignId, (CampaignSummaryDto c) => c.id)?.encounters,
                encounterId, (EncounterDto e) => e.id);

        private static bool CanMove(int count, int from, int to) =>
            from != to && from >= 0 && from < count && to >= 0 && to < count;

        private static List<T> Move<T>(IReadOnlyList<T> list, int from, int to) {
            var copy = new List<T>(list);
            var item = copy[from];
            copy.RemoveAt(from);
            copy.Insert(to, item);
            return copy;
        }

        internal void AddPostFx(string campaignId) {
            var postFxId = $"postfx-new-{_nextId}";
            _nextId++;
            MutateCampaign(campaignId, campaign => WithPostFx(campaign, Append(campaign.post_fx, new CampaignPostFxDto {
                id = postFxId,
                name = $"PostFX {NextSectionNumber(campaign.post_fx, (CampaignPostFxDto i) => i.name, "PostFX")}",
                settings = Array.Empty<CampaignPostFxSettingDto>(),
            })));
        }

        internal void RemovePostFx(string campaignId, string postFxId) {
            if (string.IsNullOrEmpty(postFxId)) return;
            MutateCampaign(campaignId, campaign => {
                var updated = WithPostFx(campaign, RemoveById(campaign.post_fx, postFxId, (CampaignPostFxDto i) => i.id));
                return WithEncounters(updated, MapEncounters(updated.encounters, enc =>
                    WithEncounterPostFx(enc, RemoveById(enc.post_fx, postFxId, (CampaignPostFxDto p) => p.id))));
            });
        }

        internal void RenamePostFx(string campaignId, string postFxId, string name) {
            if (string.IsNullOrEmpty(postFxId) || string.IsNullOrWhiteSpace(name)) return;
            MutateCampaign(campaignId, campaign => WithPostFx(campaign, MapById(campaign.post_fx, postFxId,
                (CampaignPostFxDto i) => i.id,
                i => new CampaignPostFxDto { id = i.id, name = name, icon_url = i.icon_url, settings = i.settings, preset = i.preset })));
        }

        internal void ImportCharacter(string campaignId, string encounterId, string name, string iconUrl,
                                      IReadOnlyList<CampaignItemDto> person, IReadOnlyList<CampaignItemDto> equipment,
                                      EquippableGroupDto preset = null) {
            var id = $"char-imp-{_nextId}";
            _nextId++;
            var character = new CampaignCharacterDto {
                id = id,
                name = ImportName(name, "Character"),
                icon_url = iconUrl,
                person = FreshItems(person),
                equipment = FreshItems(equipment),
                preset = CloneSnapshot(preset, id),
            };
            MutateCampaign(campaignId, campaign => {
                var updated = WithCharacters(campaign, Append(campaign.characters, character));
                return encounterId == null ? updated : WithEncounters(updated, MapById(updated.encounters, encounterId,
                    (EncounterDto e) => e.id,
                    enc => WithEncounterCharacters(enc, Append(enc.characters, CopyCharacter(character)))));
            });
        }

        internal void ImportLocation(string campaignId, string encounterId, string name, string iconUrl,
                                     IReadOnlyList<CampaignItemDto> location, IReadOnlyList<CampaignItemDto> effects,
                                     EquippableGroupDto preset = null) {
            var id = $"loc-imp-{_nextId}";
            _nextId++;
            var stageSet = new CampaignLocationDto {
                id = id,
                name = ImportName(name, "Stage Set"),
                icon_url = iconUrl,
                location = FreshItems(location),
                effects = FreshItems(effects),
                preset = CloneSnapshot(preset, id),
            };
            MutateCampaign(campaignId, campaign => {
                var updated = WithLocations(campaign, Append(campaign.locations, stageSet));
                return encounterId == null ? updated : WithEncounters(updated, MapById(updated.encounters, encounterId,
                    (EncounterDto e) => e.id,
                    enc => WithEncounterStageSet(enc, Append(enc.stage_set, CopyLocation(stageSet)))));
            });
        }

        internal void ImportPostFx(string campaignId, string encounterId, string name, string iconUrl,
                                   IReadOnlyList<CampaignPostFxSettingDto> settings, EquippableGroupDto preset = null) {
            var id = $"postfx-imp-{_nextId}";
            _nextId++;
            var postFx = new CampaignPostFxDto {
                id = id, name = ImportName(name, "PostFX"), icon_url = iconUrl,
                settings = settings ?? Array.Empty<CampaignPostFxSettingDto>(),
                preset = CloneSnapshot(preset, id),
            };
            MutateCampaign(campaignId, campaign => {
                var updated = WithPostFx(campaign, Append(campaign.post_fx, postFx));
                return encounterId == null ? updated : WithEncounters(updated, MapById(updated.encounters, encounterId,
                    (EncounterDto e) => e.id,
                    enc => WithEncounterPostFx(enc, Append(enc.post_fx, CopyPostFx(postFx)))));
            });
        }

        internal void SaveCharacter(string campaignId, string characterId, string name, string iconUrl,
                                    IReadOnlyList<CampaignItemDto> person, IReadOnlyList<CampaignItemDto> equipment,
                                    EquippableGroupDto preset = null, string encounterId = null) {
            var freshPerson = FreshItems(person);
            var freshEquipment = FreshItems(equipment);

            if (string.IsNullOrEmpty(characterId)) {
                var newId = $"char-new-{_nextId}";
                _nextId++;
                MutateCampaign(campaignId, campaign => {
                    var character = new CampaignCharacterDto {
                        id = newId,
                        name = ResolveNewName(name, campaign.characters, (CampaignCharacterDto c) => c.name, "Character"),
                        icon_url = iconUrl, person = freshPerson, equipment = freshEquipment, preset = preset,
                    };
                    var updated = WithCharacters(campaign, Append(campaign.characters, character));
                    return WithEncounters(updated, MapById(updated.encounters, encounterId, (EncounterDto e) => e.id,
                        enc => WithEncounterCharacters(enc, ReplaceById(enc.characters, characterId,
                            (CampaignCharacterDto c) => c.id, CopyCharacter(character)))));
                });
                return;
            }

            var trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            MutateCampaign(campaignId, campaign => {
                var updatedCharacters = MapList(campaign.characters, c => c.id == characterId
                    ? new CampaignCharacterDto {
                        id = c.id, name = trimmed ?? c.name, icon_url = iconUrl,
                        person = freshPerson, equipment = freshEquipment, preset = preset,
                    }
                    : c);
                CampaignCharacterDto updatedCharacter = null;
                foreach (var character in updatedCharacters) {
                    if (character.id == characterId) updatedCharacter = character;
                }
                var copyCharacter = updatedCharacter;
                return WithEncounters(WithCharacters(campaign, updatedCharacters), MapEncounters(campaign.encounters, enc =>
                    WithEncounterCharacters(enc, MapList(enc.characters, c => c.id == characterId ? CopyCharacter(copyCharacter) : c))));
            });
        }

        internal void SaveStageSet(string campaignId, string locationId, string name, string iconUrl,
                                   IReadOnlyList<CampaignItemDto> location, IReadOnlyList<CampaignItemDto> effects,
                                   EquippableGroupDto preset = null, string encounterId = null) {
            var freshLocation = FreshItems(location);
            var freshEffects = FreshItems(effects);

            if (string.IsNullOrEmpty(locationId)) {
                var newId = $"loc-new-{_nextId}";
                _nextId++;
                MutateCampaign(campaignId, campaign => {
                    var stageSet = new CampaignLocationDto {
                        id = newId,
                        name = ResolveNewName(name, campaign.locations, (CampaignLocationDto l) => l.name, "Stage Set"),
                        icon_url = iconUrl, location = freshLocation, effects = freshEffects, preset = preset,
                    };
                    var updated = WithLocations(campaign, Append(campaign.locations, stageSet));
                    return WithEncounters(updated, MapById(updated.encounters, encounterId, (EncounterDto e) => e.id,
                        enc => WithEncounterStageSet(enc, ReplaceById(enc.stage_set, locationId,
                            (CampaignLocationDto l) => l.id, CopyLocation(stageSet)))));
                });
                return;
            }

            var trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            MutateCampaign(campaignId, campaign => {
                var updatedLocations = MapList(campaign.locations, l => l.id == locationId
                    ? new CampaignLocationDto {
                        id = l.id, name = trimmed ?? l.name, icon_url = iconUrl,
                        location = freshLocation, effects = freshEffects, preset = preset,
                    }
                    : l);
                CampaignLocationDto updatedLocation = null;
                foreach (var stageSet in updatedLocations) {
                    if (stageSet.id == locationId) updatedLocation = stageSet;
                }
                var copyLocation = updatedLocation;
                return WithEncounters(WithLocations(campaign, updatedLocations), MapEncounters(campaign.encounters, enc =>
                    WithEncounterStageSet(enc, MapList(enc.stage_set, l => l.id == locationId ? CopyLocation(copyLocation) : l))));
            });
        }

        internal void SavePostFx(string campaignId, string postFxId, string name, string iconUrl,
                                 IReadOnlyList<CampaignPostFxSettingDto> settings, EquippableGroupDto preset = null,
                                 string encounterId = null) {
            var resolvedSettings = settings ?? Array.Empty<CampaignPostFxSettingDto>();

            if (string.IsNullOrEmpty(postFxId)) {
                var newId = $"postfx-new-{_nextId}";
                _nextId++;
                MutateCampaign(campaignId, campaign => {
                    var postFx = new CampaignPostFxDto {
                        id = newId,
                        name = ResolveNewName(name, campaign.post_fx, (CampaignPostFxDto i) => i.name, "PostFX"),
                        icon_url = iconUrl, settings = resolvedSettings, preset = preset,
                    };
                    var updated = WithPostFx(campaign, Append(campaign.post_fx, postFx));
                    return WithEncounters(updated, MapById(updated.encounters, encounterId, (EncounterDto e) => e.id,
                        enc => WithEncounterPostFx(enc, Append(enc.post_fx, CopyPostFx(postFx)))));
                });
                return;
            }

            var trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            MutateCampaign(campaignId, campaign => {
                var updatedPostFx = MapList(campaign.post_fx, i => i.id == postFxId
                    ? new CampaignPostFxDto {
                        id = i.id, name = trimmed ?? i.name, icon_url = iconUrl,
                        settings = resolvedSettings, preset = preset,
                    }
                    : i);
                CampaignPostFxDto updatedItem = null;
                foreach (var postFx in updatedPostFx) {
                    if (postFx.id == postFxId) updatedItem = postFx;
                }
                var copyItem = updatedItem;
                return WithEncounters(WithPostFx(campaign, updatedPostFx), MapEncounters(campaign.encounters, enc =>
                    WithEncounterPostFx(enc, MapList(enc.post_fx, i => i.id == postFxId ? CopyPostFx(copyItem) : i))));
            });
        }

        public static string EncounterVersionName(string name, string encounterName) {
            var trimmed = name?.Trim() ?? string.Empty;
            if (trimmed.Length == 0 || string.IsNullOrWhiteSpace(encounterName)) return trimmed;
            return IsEncounterVersionName(trimmed, encounterName) ? trimmed : $"{trimmed} ({encounterName.Trim()})";
        }

        private static bool IsEncounterVersionName(string name, string encounterName) =>
            name != null && !string.IsNullOrWhiteSpace(encounterName) &&
            name.Trim().EndsWith($" ({encounterName.Trim()})", StringComparison.Ordinal);

        internal void SaveCharacterForEncounter(string campaignId, string encounterId, string characterId,
                                                string name, string iconUrl, IReadOnlyList<CampaignItemDto> person,
                                                IReadOnlyList<CampaignItemDto> equipment,
                                                EquippableGroupDto preset = null) {
            if (IsOwnEncounterVersion<CampaignCharacterDto>(campaignId, encounterId, characterId,
                    c => c.characters, e => e.characters)) {
                SaveCharacter(campaignId, characterId, name, iconUrl, person, equipment, preset);
                return;
            }

            var newId = $"char-new-{_nextId}";
            _nextId++;
            var freshPerson = FreshItems(person);
            var freshEquipment = FreshItems(equipment);
            MutateCampaign(campaignId, campaign => {
                var character = new CampaignCharacterDto {
                    id = newId,
                    name = ResolveNewName(name, campaign.characters, (CampaignCharacterDto c) => c.name, "Character"),
                    icon_url = iconUrl, person = freshPerson, equipment = freshEquipment, preset = preset,
                };
                var updated = WithCharacters(campaign, Append(campaign.characters, character));
                return WithEncounters(updated, MapById(updated.encounters, encounterId, (EncounterDto e) => e.id,
                    enc => WithEncounterCharacters(enc, ReplaceById(enc.characters, characterId,
                        (CampaignCharacterDto c) => c.id, CopyCharacter(character)))));
            });
        }
    }
}
