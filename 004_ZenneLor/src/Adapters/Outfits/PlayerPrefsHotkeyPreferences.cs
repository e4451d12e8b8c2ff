/*
 * Keeps the player's hotkey layout and the index of the hotbar on show in PlayerPrefs. Reading
 * tries the stored JSON as a list of bindings first. If that fails, it reads it again as a plain
 * array of outfit ids, each turned into a binding. A missing or unreadable save comes back as
 * null, so the caller supplies its own default layout.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;
using Newtonsoft.Json;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Outfits
{
    /// <summary>
    /// <see cref="IHotkeyPreferences"/> stored in <see cref="PlayerPrefs"/>. The hotkey list
    /// becomes one JSON string under a single key so the whole layout reads and writes as a unit.
    /// </summary>
    public sealed class PlayerPrefsHotkeyPreferences : IHotkeyPreferences
    {
        private const string HotkeysKey = "Play.Hotkeys";
        private const string ShownHotbarKey = "Play.ShownHotbar";

        // Nulls are dropped on write.
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public IReadOnlyList<HotkeyBindingDto> GetHotkeys()
        {
            var json = PlayerPrefs.GetString(HotkeysKey, string.Empty);
            // Nothing saved yet gives null, not an empty list, so "never saved" stays distinct
            // from a saved empty layout, which reads back as an empty list.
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
                // An array of strings throws here, since a string cannot become a binding, and so
                // reaches the id reader.
                return ReadOutfitIds(json);
            }
        }

        public void SaveHotkeys(IReadOnlyList<HotkeyBindingDto> bindings)
        {
            if (bindings == null)
            {
                // A null list writes nothing, leaving the stored layout as it was.
                return;
            }

            var json = JsonConvert.SerializeObject(bindings, JsonSettings);
            PlayerPrefs.SetString(HotkeysKey, json);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Hotbar 0 is shown until another index has been saved.
        /// </summary>
        public int GetShownHotbar() => PlayerPrefs.GetInt(ShownHotbarKey, 0);

        public void SaveShownHotbar(int hotbar)
        {
            PlayerPrefs.SetInt(ShownHotbarKey, hotbar);
            PlayerPrefs.Save();
        }

        // The old save only carried outfit ids, one per slot in order.
        private static IReadOnlyList<HotkeyBindingDto> ReadOutfitIds(string json)
        {
            try
            {
                List<string> ids = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                var list = new List<HotkeyBindingDto>();
                foreach (var id in ids)
                {
                    // An empty id keeps its slot as a null entry, so ["a","","b"] reads back as
                    // three slots with the middle one empty.
                    list.Add(string.IsNullOrEmpty(id) ? null : new HotkeyBindingDto { outfit_id = id });
                }

                return list;
            }
            catch (JsonException)
            {
                // JSON that fits neither shape reads the same as no save at all.
                return null;
            }
        }
    }
}
