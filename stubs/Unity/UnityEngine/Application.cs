// Stand-in for Unity's UnityEngine.Application (Unity is not on this machine).
// Folders come from ZENNELOR_DATA_DIR (default ./.zennelor-data) and ZENNELOR_STREAMING_ASSETS.
using System;
using System.Globalization;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public static event Action<bool> focusChanged;

        internal static string DataRoot => Folder(Path.GetFullPath(Environment.GetEnvironmentVariable("ZENNELOR_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Directory.GetCurrentDirectory(), ".zennelor-data")));

        public static string persistentDataPath => Folder(Path.Combine(DataRoot, "persistent"));

        public static string temporaryCachePath => Folder(Path.Combine(DataRoot, "cache"));

        public static string streamingAssetsPath => Environment.GetEnvironmentVariable("ZENNELOR_STREAMING_ASSETS") is { Length: > 0 } sa
            ? Folder(Path.GetFullPath(sa))
            : Folder(Path.Combine(DataRoot, "StreamingAssets"));

        public static string dataPath => Folder(Path.Combine(DataRoot, "data"));

        /// <summary>
        /// Read from ZENNELOR_APP_VERSION, else "1.0.0"; Unity gives the version set in the
        /// project's player settings.
        /// </summary>
        public static string version => Environment.GetEnvironmentVariable("ZENNELOR_APP_VERSION") is { Length: > 0 } v ? v : "1.0.0";

        public static bool isEditor => false;

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Mapped from CurrentCulture's two-letter code. Chinese counts as Traditional when the
        /// culture name contains Hant or ends in TW, HK or MO (zh-TW gives ChineseTraditional,
        /// zh-CN gives ChineseSimplified), and any unlisted language gives Unknown.
        /// </summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                CultureInfo culture = CultureInfo.CurrentCulture;
                switch (culture.TwoLetterISOLanguageName)
                {
                    case "en": return SystemLanguage.English;
                    case "zh":
                        return culture.Name.Contains("Hant") || culture.Name.EndsWith("TW") || culture.Name.EndsWith("HK") || culture.Name.EndsWith("MO")
                            ? SystemLanguage.ChineseTraditional
                            : SystemLanguage.ChineseSimplified;
                    case "cs": return SystemLanguage.Czech;
                    case "da": return SystemLanguage.Danish;
                    case "nl": return SystemLanguage.Dutch;
                    case "fi": return SystemLanguage.Finnish;
                    case "fr": return SystemLanguage.French;
                    case "de": return SystemLanguage.German;
                    case "it": return SystemLanguage.Italian;
                    case "ja": return SystemLanguage.Japanese;
                    case "ko": return SystemLanguage.Korean;
                    case "no":
                    case "nb":
                    case "nn": return SystemLanguage.Norwegian;
                    case "pl": return SystemLanguage.Polish;
                    case "pt": return SystemLanguage.Portuguese;
                    case "ru": return SystemLanguage.Russian;
                    case "es": return SystemLanguage.Spanish;
                    case "sv": return SystemLanguage.Swedish;
                    case "tr": return SystemLanguage.Turkish;
                    case "uk": return SystemLanguage.Ukrainian;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

        // Asks the frame loop to run the quitting path at the end of the current frame.
        public static void Quit() => Player.RequestQuit();

        /// <summary>
        /// Only logs the URL to standard error; Unity hands it to the system to open in a browser
        /// or other handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"OpenURL: {url}");

        internal static void RaiseFocusChanged(bool focused) => focusChanged?.Invoke(focused);

        internal static void ClearFocusHandlers() => focusChanged = null;

        private static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public enum SystemLanguage
    {
        Chinese = 6,
        Czech = 7,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Finnish = 13,
        French = 14,
        German = 15,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Russian = 30,
        Spanish = 34,
        Swedish = 35,
        Turkish = 37,
        Ukrainian = 38,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42
    }
}
