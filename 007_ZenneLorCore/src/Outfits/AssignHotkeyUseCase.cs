using VelvoVo.ZenneLor.Contracts.Outfits;
namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Puts an outfit onto a hotkey slot and keeps it, so the assignment is still there next launch.
    /// A slot outside the known banks is ignored.
    /// </summary>
    public sealed class AssignHotkeyUseCase
    {
        private readonly HotkeyStore _hotkeyStore;
        private readonly IHotkeyPreferences _hotkeyPreferences;

        public AssignHotkeyUseCase(HotkeyStore hotkeyStore, IHotkeyPreferences hotkeyPreferences)
        {
            _hotkeyStore = hotkeyStore;
            _hotkeyPreferences = hotkeyPreferences;
        }

        /// <param name="hotbar">Which bank the key belongs to.</param>
        public void Execute(int hotbar, int index, HotkeyBindingDto binding)
        {
            if (hotbar < 0 || hotbar >= HotkeyStore.HotbarCount || index < 0 || index >= HotkeyStore.Count)
            {
                return;
            }

            // An unchanged assignment is not written again.
            if (Same(_hotkeyStore.Binding(hotbar, index), binding))
            {
                return;
            }

            _hotkeyStore.Assign(hotbar, index, binding);
            _hotkeyPreferences.SaveHotkeys(_hotkeyStore.Bindings);
        }

        private static bool Same(HotkeyBindingDto? a, HotkeyBindingDto? b)
        {
            if (a is null || b is null)
            {
                return ReferenceEquals(a, b);
            }

            return a.outfit_id == b.outfit_id
                   && a.campaign_id == b.campaign_id
                   && a.campaign_item_id == b.campaign_item_id
                   && a.scope == b.scope;
        }
    }
}
