using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Outfits
{
    /// <summary>
    /// Panel persistence for the hotkey bindings and the shown hotbar.
    /// Empty/null from the getters means no preference — the defaults apply.
    /// </summary>
    public interface IHotkeyPreferences
    {
        IReadOnlyList<HotkeyBindingDto> GetHotkeys();
        void SaveHotkeys(IReadOnlyList<HotkeyBindingDto> bindings);

        /// <summary>The set currently shown in the hotkey strip.
        /// 0 when no preference has been saved.</summary>
        int GetShownHotbar();
        void SaveShownHotbar(int hotbar);
    }
}
