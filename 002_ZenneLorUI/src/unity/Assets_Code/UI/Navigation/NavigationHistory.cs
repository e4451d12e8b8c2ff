using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Selection restored alongside a history entry. Captures the entry intents a back-nav replays
    /// so the destination screen's <c>Init</c> picks up the right slot/aspect/effect/outfit — the
    /// same one-shot handoff a fresh navigation uses.
    /// </summary>
    public readonly struct SelectionSnapshot
    {
        public BuilderEntryIntent.SceneTarget? BuilderTarget { get; init; }
        public PeEffect?                       EffectTarget  { get; init; }
        public PlayEntryIntent.PlayTarget?     PlayTarget    { get; init; }
    }

    public readonly struct HistoryEntry
    {
        public ScreenId          Screen    { get; init; }
        public SelectionSnapshot Selection { get; init; }
    }

    /// <summary>
    /// Back-navigation stack. A user-initiated navigation pushes the screen it is leaving (with
    /// the selection that was active) via <see cref="RecordDeparture"/>; back-nav pops entries
    /// via <see cref="BackNavigator"/>. Programmatic navigation does not record.
    /// </summary>
    public sealed class NavigationHistory
    {
        private readonly Stack<HistoryEntry> _entries = new();
        private Func<SelectionSnapshot> _captor;

        public bool CanGoBack => _entries.Count > 0;

        public void SetCaptor(Func<SelectionSnapshot> captor) => _captor = captor;

        public void RecordDeparture(ScreenId current)
        {
            var selection = _captor != null ? _captor() : default;
            _captor = null; // one-shot: the next nav re-captures from the new screen
            _entries.Push(new HistoryEntry { Screen = current, Selection = selection });
        }

        public HistoryEntry Peek() => _entries.Peek();
        public HistoryEntry Pop()  => _entries.Pop();
        public void Clear()        { _entries.Clear(); _captor = null; }
    }
}
