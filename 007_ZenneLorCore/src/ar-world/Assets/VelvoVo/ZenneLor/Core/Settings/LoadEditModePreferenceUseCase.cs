/*
 * Reads the enabled flag from IEditModePreferences and writes it into EditModeStore. Calling it
 * again overwrites whatever the store holds with the stored preference.
 */
using VelvoVo.ZenneLor.Contracts.Settings;

namespace VelvoVo.ZenneLor.Core.Settings
{
    /// <summary>
    /// Puts the saved edit-mode preference into the store.
    /// </summary>
    public sealed class LoadEditModePreferenceUseCase
    {
        readonly EditModeStore _store;
        readonly IEditModePreferences _preferences;

        public LoadEditModePreferenceUseCase(EditModeStore store, IEditModePreferences preferences)
        {
            _store = store;
            _preferences = preferences;
        }

        public void Execute()
        {
            _store.Set(_preferences.GetEnabled());
        }
    }
}
