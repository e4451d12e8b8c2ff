using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Copies the last-saved hotkeys out of the persistence adapter and into
    /// the session store, so every screen reads the same up-to-date mapping
    /// from one place instead of re-reading the adapter.
    /// </summary>
    public sealed class LoadHotkeysUseCase
    {
        private readonly HotkeyStore _hotkeyStore;
        private readonly IHotkeyPreferences _hotkeyPreferences;

        public LoadHotkeysUseCase(HotkeyStore hotkeyStore, IHotkeyPreferences hotkeyPreferences)
        {
            _hotkeyStore = hotkeyStore;
            _hotkeyPreferences = hotkeyPreferences;
        }

        public void Execute()
        {
            _hotkeyStore.SetAll(_hotkeyPreferences.GetHotkeys());
            int shown = _hotkeyPreferences.GetShownHotbar();
            _hotkeyStore.SetShownHotbar(shown >= 0 && shown < HotkeyStore.HotbarCount ? shown : 0);
        }
    }
}
