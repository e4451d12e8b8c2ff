namespace VelvoVo.ZenneLor.Contracts.Settings;

/// <summary>
/// Whether the adjustment controls are shown.
/// </summary>
public interface IEditModePreferences
{
    bool GetEnabled();

    void SetEnabled(bool enabled);
}
