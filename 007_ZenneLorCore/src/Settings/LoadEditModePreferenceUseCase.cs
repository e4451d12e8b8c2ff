using VelvoVo.ZenneLor.Contracts.Settings;

namespace VelvoVo.ZenneLor.Core.Settings;

/// <summary>
/// Loads the persisted Edit Mode preference into the store at boot.
/// </summary>
public sealed class LoadEditModePreferenceUseCase
{
    private readonly EditModeStore store;
    private readonly IEditModePreferences preferences;

    public LoadEditModePreferenceUseCase(
        EditModeStore store,
        IEditModePreferences preferences)
    {
        this.store = store;
        this.preferences = preferences;
    }

    public void Execute()
    {
        store.Set(preferences.GetEnabled());
    }
}
