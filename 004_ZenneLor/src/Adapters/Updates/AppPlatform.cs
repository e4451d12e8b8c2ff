using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Updates
{
    /// <summary>
    /// Maps the Unity runtime platform onto the release catalog's platform
    /// NAMES. Lives in the adapter layer: <see cref="Application"/> is
    /// UnityEngine, so the engine layer receives the mapped string instead.
    /// </summary>
    public static class AppPlatform
    {
        public const string Windows = "windows";
        public const string MacOS = "macos";
        public const string Linux = "linux";

        public static string Current => Application.platform switch
        {
            RuntimePlatform.WindowsEditor or RuntimePlatform.WindowsPlayer => Windows,
            RuntimePlatform.OSXEditor or RuntimePlatform.OSXPlayer => MacOS,
            RuntimePlatform.LinuxEditor or RuntimePlatform.LinuxPlayer => Linux,
            _ => Application.platform.ToString().ToLowerInvariant(),
        };
    }
}
