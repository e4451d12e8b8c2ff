/*
 * Names and saves a character edited from within an encounter. EncounterVersionName marks a name
 * as belonging to an encounter by adding the encounter's name in parentheses.
 * SaveCharacterForEncounter either saves the character in place, when it is already that
 * encounter's own version, or adds it to the campaign roster under a fresh id and points the
 * encounter's entry at a copy of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Campaign {
    public sealed partial class CampaignStore {

        public static string EncounterVersionName(string name, string encounterName) {
            var trimmed = name?.Trim() ?? string.Empty;
            // A null or blank name comes back trimmed, possibly empty, with no suffix, and so does
            // any name when the encounter name is blank.
            if (trimmed.Length == 0 || string.IsNullOrWhiteSpace(encounterName)) return trimmed;
            // The suffix is not added twice: with encounter "Cave", "Goblin" becomes "Goblin
            // (Cave)", while "Goblin (Cave)" is returned as it is. The match is ordinal and only
            // at the end, so "Goblin (cave)" still gains a second suffix.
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

            // The new id and the fresh item ids are taken from the counter before MutateCampaign
            // runs, so those numbers are used up even when no campaign has campaignId.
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
                // ReplaceById swaps the old entry for the copy only in the target encounter,
                // appending it if that encounter did not hold characterId. Other encounters keep
                // the old character, and the old character stays in the campaign roster.
                return WithEncounters(updated, MapById(updated.encounters, encounterId, (EncounterDto e) => e.id,
                    enc => WithEncounterCharacters(enc, ReplaceById(enc.characters, characterId,
                        (CampaignCharacterDto c) => c.id, CopyCharacter(character)))));
            });
        }
    }
}
