/*
 * Keeps hotkey bindings and the shown hotbar in memory, and raises Changed after every write: a
 * bulk load, a single assignment or a hotbar switch. Reads are public and writes are internal.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    // 8 hotbars × 8 slots = 64 keys.
    public sealed class HotkeyStore
    {
        public const int HotbarCount = 8;
        public const int Count       = 8;

        // Flat row-major over all 64 slots: [hotbar * Count + index], 0-based.
        readonly HotkeyBindingDto?[] _bindings = new HotkeyBindingDto?[HotbarCount * Count];

        public IReadOnlyList<HotkeyBindingDto?> Bindings => _bindings;

        public int ShownHotbar { get; private set; }

        public event Action Changed;

        /// <summary>
        /// Callers must keep both values in range, as AssignHotkeyUseCase does. For example, hotbar
        /// 1, index 2 reads flat slot 10.
        /// </summary>
        public HotkeyBindingDto? Binding(int hotbar, int index) =>
            _bindings[hotbar * Count + index];

        /// <summary>
        /// Copies up to 64 entries. A null or short list leaves the remaining slots empty, and
        /// entries past 64 are ignored.
        /// </summary>
        internal void SetAll(IReadOnlyList<HotkeyBindingDto?> bindings)
        {
            for (int i = 0; i < _bindings.Length; i++)
                _bindings[i] = bindings is not null && i < bindings.Count ? bindings[i] : null;
            Changed?.Invoke();
        }

        internal void Assign(int hotbar, int index, HotkeyBindingDto? binding)
        {
            _bindings[hotbar * Count + index] = binding;
            Changed?.Invoke();
        }

        internal void SetShownHotbar(int hotbar)
        {
            ShownHotbar = hotbar;
            Changed?.Invoke();
        }
    }
}
