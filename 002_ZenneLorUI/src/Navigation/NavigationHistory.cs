using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Everything that decides what a screen shows within itself: the builder
    /// scene, the post-effect selected in the Post-Effects Builder, and the
    /// play mode plus the pre-selected outfit. Captured at every departure via
    /// <see cref="NavigationHistory.SetCaptor"/>.
    /// </summary>
    public readonly struct SelectionSnapshot
    {
        /// <summary>
        /// The builder scene active on the character builder; null off that surface.
        /// </summary>
        public BuilderEntryIntent.SceneTarget? BuilderTarget { get; init; }

        /// <summary>
        /// The post-effect selected in the Post-Effects Builder; null off that screen
        /// or with none selected.
        /// </summary>
        public PeEffect? EffectTarget { get; init; }

        /// <summary>
        /// The play mode and pre-selected outfit; null off the play chooser.
        /// </summary>
        public PlayEntryIntent.PlayTarget? PlayTarget { get; init; }
    }

    /// <summary>
    /// One back-navigation step: the screen to return to plus the selection
    /// recorded when the user left it. The selection is captured at every
    /// departure through the hosting screen's getter, so plain menu flows restore
    /// only the screen while Back from a builder or play screen restores its scene.
    /// </summary>
    public readonly struct HistoryEntry
    {
        /// <summary>
        /// The screen recorded when the user navigated away.
        /// </summary>
        public ScreenId Screen { get; init; }

        /// <summary>
        /// The selection hand-off for <see cref="Screen"/>; empty when none was captured.
        /// </summary>
        public SelectionSnapshot Selection { get; init; }
    }

    /// <summary>
    ///   Back-navigation history reset on main-menu arrival. <c>ScreenRouter</c>
    ///   records the screen being left before every non-resetting navigation,
    ///   together with the selection captured at that moment; the
    ///   topbar Back buttons pop the history, restore the selection and navigate
    ///   to the recorded screen.
    /// </summary>
    public sealed class NavigationHistory
    {
        private readonly Stack<HistoryEntry> _entries = new Stack<HistoryEntry>();
        private Func<SelectionSnapshot> _captor;

        /// <summary>
        ///   True while there is an earlier screen to return to; drives the
        ///   visibility of the topbar Back buttons.
        /// </summary>
        public bool CanGoBack => _entries.Count > 0;

        /// <summary>
        ///   Wires the selection getter of the screen currently hosted by the
        ///   router. Cleared right after each departure so a later bare
        ///   navigation does not reuse a stale getter.
        /// </summary>
        public void SetCaptor(Func<SelectionSnapshot> captor)
        {
            _captor = captor;
        }

        /// <summary>
        ///   Remembers the screen being left together with the selection the
        ///   captor reports (empty when no captor is wired).
        /// </summary>
        public void RecordDeparture(ScreenId current)
        {
            var selection = _captor == null ? default : _captor();
            _captor = null;
            _entries.Push(new HistoryEntry { Screen = current, Selection = selection });
        }

        /// <summary>
        ///   The most recent entry, without removing it. Caller must check
        ///   <see cref="CanGoBack"/>.
        /// </summary>
        public HistoryEntry Peek()
        {
            return _entries.Peek();
        }

        /// <summary>
        ///   Removes and returns the most recent entry. Called by
        ///   <c>BackNavigator</c> before navigating back, so the screen
        ///   it lands on does not record a departure of its own.
        /// </summary>
        public HistoryEntry Pop()
        {
            return _entries.Pop();
        }

        public void Clear()
        {
            _entries.Clear();
            _captor = null;
        }
    }
}
