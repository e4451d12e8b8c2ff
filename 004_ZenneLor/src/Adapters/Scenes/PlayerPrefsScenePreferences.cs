using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Scenes;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Scenes
{
    /// <summary>
    /// Writes the scene edit draft to Unity <c>PlayerPrefs</c>.
    ///
    /// The draft holds a user's styling choices, which are not sensitive. It is
    /// lost on reinstall.
    /// </summary>
    public sealed class PlayerPrefsScenePreferences : IScenePreferences
    {
        private const string DraftKey = "Scene.Draft";

        // This store is entirely local, so it serializes with camelCase names.
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public EquippableGroupDto GetDraft()
        {
            var json = PlayerPrefs.GetString(DraftKey, string.Empty);
            if (string.IsNullOrEmpty(json))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<EquippableGroupDto>(json, JsonSettings);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public void SaveDraft(EquippableGroupDto draft)
        {
            if (draft == null)
                return;

            var json = JsonConvert.SerializeObject(draft, JsonSettings);
            PlayerPrefs.SetString(DraftKey, json);
            PlayerPrefs.Save();
        }
    }
}
