using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;
using Newtonsoft.Json;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Outfits
{
    /// <summary>
    /// <see cref="IHotkeyPreferences"/> backed by <see cref="PlayerPrefs"/> — keeps the
    /// hotkey assignments and the shown hotbar page across app restarts, per device.
    /// </summary>
    public sealed class PlayerPrefsHotkeyPreferences : IHotkeyPreferences
    {
        private const string HotkeysKey = "Play.Hotkeys";
        private const string ShownHotbarKey = "Play.ShownHotbar";

        // Omit null fields on write so the blob holds only what is bound; missing
        // fields deserialize back to null (their default), so the round trip is
        // exact and old blobs keep reading.
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public IReadOnlyList<HotkeyBindingDto> GetHotkeys()
        {
            var json = PlayerPrefs.GetString(HotkeysKey, string.Empty);
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<List<HotkeyBindingDto>>(json, JsonSettings);
            }
            catch (JsonException)
            {
                // A blob from before bindings carried avatar parts (a plain list of
                // outfit ids) still reads as an outfit-only hotbar.
                return ReadOutfitIds(json);
            }
        }

        public void SaveHotkeys(IReadOnlyList<HotkeyBindingDto> bindings)
        {
            if (bindings == null)
            {
                return;
            }

            var json = JsonConvert.SerializeObject(bindings, JsonSettings);
            PlayerPrefs.SetString(HotkeysKey, json);
            PlayerPrefs.Save();
        }

        public int GetShownHotbar()
        {
            return PlayerPrefs.GetInt(ShownHotbarKey, 0);
        }

        public void SaveShownHotbar(int hotbar)
        {
            PlayerPrefs.SetInt(ShownHotbarKey, hotbar);
            PlayerPrefs.Save();
        }

        /// <summary>Reads the pre-avatar-part blob format: a list of outfit ids.</summary>
        private static IReadOnlyList<HotkeyBindingDto> ReadOutfitIds(string json)
        {
            try
            {
                var ids = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                var bindings = new List<HotkeyBindingDto>();
                foreach (var id in ids)
                {
                    bindings.Add(string.IsNullOrEmpty(id)
                        ? null
                        : new HotkeyBindingDto { outfit_id = id });
                }

                return bindings;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
