using VelvoVo.ZenneLor.Contracts.Localization;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Localization
{
    /// <summary>
    /// The reviewer's language, kept on the device. Nothing about it belongs in a
    /// campaign: it's about the person holding the phone, not the exhibit, and a
    /// second exhibit shouldn't make them switch it back.
    /// </summary>
    public sealed class PlayerPrefsLanguagePreferences : ILanguagePreferences
    {
        private const string Key = "Settings.Language";

        /// <summary>Null until the reviewer has made a choice of their own.</summary>
        public string GetLanguage()
        {
            var code = PlayerPrefs.GetString(Key, string.Empty);
            return string.IsNullOrEmpty(code) ? null : code;
        }

        public void SetLanguage(string code)
        {
            PlayerPrefs.SetString(Key, code);
            PlayerPrefs.Save();
        }

        public string GetSystemLanguage()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.English: return "en";
                case SystemLanguage.French: return "fr";
                case SystemLanguage.German: return "de";
                case SystemLanguage.Spanish: return "es";
                case SystemLanguage.Italian: return "it";
                case SystemLanguage.Portuguese: return "pt";
                case SystemLanguage.Dutch: return "nl";
                case SystemLanguage.Polish: return "pl";
                case SystemLanguage.Russian: return "ru";
                case SystemLanguage.Ukrainian: return "uk";
                case SystemLanguage.Czech: return "cs";
                case SystemLanguage.Swedish: return "sv";
                case SystemLanguage.Norwegian: return "no";
                case SystemLanguage.Danish: return "da";
                case SystemLanguage.Finnish: return "fi";
                case SystemLanguage.Turkish: return "tr";
                case SystemLanguage.Japanese: return "ja";
                case SystemLanguage.Korean: return "ko";
                case SystemLanguage.ChineseSimplified: return "zh-Hans";
                case SystemLanguage.ChineseTraditional: return "zh-Hant";
                case SystemLanguage.Chinese: return "zh";   // unspecified
                default: return null;
            }
        }
    }
}
