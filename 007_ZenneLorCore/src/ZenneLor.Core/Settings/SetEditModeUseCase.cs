using VelvoVo.ZenneLor.Contracts.Settings;

namespace VelvoVo.ZenneLor.Core.Settings;

/// <summary>
/// Changes Edit Mode and persists the new value so it survives a restart.
/// The single place a flip is committed — storage first, then store.
/// </summary>
public sealed class SetEditModeUseCase
{
    private readonly EditModeStore store;
    private readonly IEditModePreferences preferences;

    public SetEditModeUseCase(
        EditModeStore store,
        IEditModePreferences preferences)
    {
        this.store = store;
        this.preferences = preferences;
    }

    public void Execute(bool enabled)
    {
        this.preferences.SetEnabled(enabled);
        store.Set(enabled);
    }
}
