using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Shows a different hotbar in the bar. Nothing binds; out-of-range and unchanged choices are
    /// ignored. The last choice is remembered.
    /// </summary>
    public sealed class SelectHotbarUseCase
    {
        private readonly HotkeyStore _hotkeyStore;
        private readonly IHotkeyPreferences _hotkeyPreferences;

        public SelectHotbarUseCase(HotkeyStore hotkeyStore, IHotkeyPreferences hotkeyPreferences)
        {
            _hotkeyStore = hotkeyStore;
            _hotkeyPreferences = hotkeyPreferences;
        }

        public void Execute(int hotbar)
        {
            if (hotbar < 0 || hotbar >= HotkeyStore.HotbarCount || hotbar == _hotkeyStore.ShownHotbar)
            {
                return;
            }

            _hotkeyStore.SetShownHotbar(hotbar);
            _hotkeyPreferences.SaveShownHotbar(hotbar);
        }
    }
}
