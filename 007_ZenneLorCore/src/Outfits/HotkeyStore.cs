using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;
namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Every assigned hotkey, across all banks, and which bank is shown.
    /// </summary>
    public sealed class HotkeyStore
    {
        /// <summary>Hotkey slots per bank.</summary>
        public const int Count = 8;

        /// <summary>Banks of hotkey slots the player can switch between.</summary>
        public const int HotbarCount = 8;

        public event Action? Changed;

        private readonly HotkeyBindingDto?[] _bindings = new HotkeyBindingDto[HotbarCount * Count];

        /// <summary>
        /// All <see cref="HotbarCount"/> × <see cref="Count"/> hotkeys, flat and bank-major.
        /// </summary>
        public IReadOnlyList<HotkeyBindingDto?> Bindings => _bindings;

        /// <summary>Which bank is shown.</summary>
        public int ShownHotbar { get; private set; }

        /// <summary>The hotkey on <b>hotbar</b>'s slot (0..<see cref="Count"/>-1).</summary>
        public HotkeyBindingDto? Binding(int hotbar, int index) => _bindings[hotbar * Count + index];

        internal void SetAll(IReadOnlyList<HotkeyBindingDto?>? bindings)
        {
            for (var i = 0; i < _bindings.Length; i++)
            {
                _bindings[i] = bindings != null && i < bindings.Count ? bindings[i] : null;
            }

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
