using VelvoVo.ZenneLor.Contracts.Settings;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Settings
{
    /// <summary>
    /// An admin's Edit Mode switch, kept on the device like the navigation size, so it
    /// is the same after a restart.
    /// </summary>
    public sealed class PlayerPrefsEditModePreferences : IEditModePreferences
    {
        private const string EnabledKey = "Settings.EditMode";

        public bool GetEnabled() => PlayerPrefs.GetInt(EnabledKey, 0) != 0;

        public void SetEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(EnabledKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
