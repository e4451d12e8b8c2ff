using VelvoVo.ZenneLor.Contracts.Settings;

namespace VelvoVo.ZenneLor.Core.Settings
{
    /// <summary>
    /// The one place that changes edit mode: remembers the choice, then shows it.
    /// </summary>
    /// <remarks>
    /// The preference is written even when the store already holds the same value, so the last
    /// choice made always wins.
    /// </remarks>
    public sealed class SetEditModeUseCase
    {
        readonly EditModeStore _store;
        readonly IEditModePreferences _preferences;

        public SetEditModeUseCase(EditModeStore store, IEditModePreferences preferences)
        {
            _store = store;
            _preferences = preferences;
        }

        public void Execute(bool enabled)
        {
            _preferences.SetEnabled(enabled);
            _store.Set(enabled);
        }
    }
}
