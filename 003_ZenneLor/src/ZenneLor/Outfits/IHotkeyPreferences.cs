namespace VelvoVo.ZenneLor.Contracts.Outfits;

/// <summary>
/// This machine's hotkeys, and the hotbar currently shown - this machine's
/// alone, not synced.
/// </summary>
public interface IHotkeyPreferences
{
    IReadOnlyList<HotkeyBindingDto> GetHotkeys();

    void SaveHotkeys(IReadOnlyList<HotkeyBindingDto> bindings);

    /// <summary>Which hotbar is being shown.</summary>
    int GetShownHotbar();

    void SaveShownHotbar(int hotbar);
}
