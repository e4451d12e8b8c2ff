/*
 * Checks the hotbar and slot against HotkeyStore's fixed sizes and compares the new binding with
 * the one already there. Only a real change is written to the store, and then the full 64-entry
 * binding list is saved through the preferences interface.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    // Puts an outfit or campaign entity on a hotkey and persists all bindings. Out-of-range slots
    // and unchanged bindings are ignored.
    public sealed class AssignHotkeyUseCase
    {
        readonly HotkeyStore _hotkeyStore;
        readonly IHotkeyPreferences _hotkeyPreferences;

        public AssignHotkeyUseCase(HotkeyStore hotkeyStore, IHotkeyPreferences hotkeyPreferences)
        {
            _hotkeyStore       = hotkeyStore;
            _hotkeyPreferences = hotkeyPreferences;
        }

        public void Execute(int hotbar, int index, HotkeyBindingDto binding)
        {
            if (hotbar < 0 || hotbar >= HotkeyStore.HotbarCount)
                return;
            if (index < 0 || index >= HotkeyStore.Count)
                return;

            // Skipping an unchanged binding avoids both a Changed event and a save. A null binding
            // on a filled slot counts as a change and clears it.
            if (Same(_hotkeyStore.Binding(hotbar, index), binding))
                return;

            _hotkeyStore.Assign(hotbar, index, binding);
            _hotkeyPreferences.SaveHotkeys(_hotkeyStore.Bindings);
        }

        /// <summary>
        /// Compares by value, not reference, so a new DTO with the same four fields as the stored
        /// one counts as unchanged. Two nulls match, and a null never matches a non-null.
        /// </summary>
        static bool Same(HotkeyBindingDto a, HotkeyBindingDto b)
        {
            if (a is null || b is null)
                return ReferenceEquals(a, b);

            return a.outfit_id      == b.outfit_id
                && a.campaign_id    == b.campaign_id
                && a.campaign_item_id == b.campaign_item_id
                && a.scope          == b.scope;
        }
    }
}
