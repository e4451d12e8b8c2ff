/*
 * Stores the campaign summary list as one camel-cased JSON string under a single PlayerPrefs key,
 * and reads it back as null when nothing usable is stored.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Campaign;
using Newtonsoft.Json;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Campaign
{
    public sealed class PlayerPrefsCampaignPreferences : ICampaignPreferences
    {
        private const string CampaignsKey = "Campaign.List";
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
        };

        public IReadOnlyList<CampaignSummaryDto> GetCampaigns()
        {
            var json = PlayerPrefs.GetString(CampaignsKey, string.Empty);
            // Both a missing key and an empty stored string give null, not an empty list.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<List<CampaignSummaryDto>>(json, JsonSettings);
            }
            catch (JsonException)
            {
                // Malformed JSON is treated the same as no saved data.
                return null;
            }
        }

        public void SaveCampaigns(IReadOnlyList<CampaignSummaryDto> campaigns)
        {
            // A null list keeps the stored value unchanged, while an empty list is saved as "[]".
            if (campaigns == null)
            {
                return;
            }
            var json = JsonConvert.SerializeObject(campaigns, JsonSettings);
            PlayerPrefs.SetString(CampaignsKey, json);
            // Writes the preferences to disk now.
            PlayerPrefs.Save();
        }
    }
}
