using System;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    ///   Pops the navigation history and re-lands on the previous screen,
    ///   restoring each recorded selection hand-off on the way. Driven by the
    ///   topbar Back buttons through <see cref="NavigationHistory.CanGoBack"/>.
    /// </summary>
    public sealed class BackNavigator
    {
        private readonly NavigationHistory _history;
        private readonly ScreenRouter _router;
        private readonly BuilderEntryIntent _builderEntry;
        private readonly PlayEntryIntent _playEntry;
        private readonly NavigationGuard _navigationGuard;

        /// <param name="navigationGuard">
        ///   Optional. When set, the shell's unsaved-changes guard is shown before
        ///   each back step and the history is left untouched while it is open.
        /// </param>
        public BackNavigator(NavigationHistory history, ScreenRouter router,
                             BuilderEntryIntent builderEntry, PlayEntryIntent playEntry,
                             NavigationGuard navigationGuard)
        {
            _history = history;
            _router = router;
            _builderEntry = builderEntry;
            _playEntry = playEntry;
            _navigationGuard = navigationGuard;
        }

        /// <summary>
        ///   True while there is an earlier screen to return to; drives the
        ///   visibility of the topbar Back buttons.
        /// </summary>
        public bool CanGoBack => _history.CanGoBack;

        /// <summary>
        ///   Wires the hosting screen's selection getter — every
        ///   <c>RecordDeparture</c> from here on captures through it.
        /// </summary>
        public void SetCaptor(Func<SelectionSnapshot> captor)
        {
            _history.SetCaptor(captor);
        }

        /// <summary>
        ///   Pops the most recent entry, restores its selection hand-off and
        ///   navigates to the recorded screen without re-recording a departure.
        ///   With an unsaved-changes guard installed the restore and navigation
        ///   happen only after the user proceeds; the guard leaves the history
        ///   itself alone while it is open. No-op when <see cref="CanGoBack"/>
        ///   is false.
        /// </summary>
        public void GoBack()
        {
            if (!_history.CanGoBack)
            {
                return;
            }

            var target = _history.Peek();

            if (_navigationGuard != null && _navigationGuard.Intercept(() =>
                {
                    _history.Pop();
                    Restore(target.Selection);
                    _router.Show(target.Screen, recordHistory: false);
                }))
            {
                return;
            }

            _history.Pop();
            Restore(target.Selection);
            _router.Show(target.Screen, recordHistory: false);
        }

        /// <summary>
        ///   Reset-and-requeue is correct for these single-slot intents: the target
        ///   screen is rebuilt on arrival and consumes each hand-off once.
        /// </summary>
        private void Restore(SelectionSnapshot selection)
        {
            var builder = selection.BuilderTarget;
            if (builder.HasValue)
            {
                var scene = builder.Value;
                if (scene.Slot.HasValue)
                {
                    _builderEntry.Request(scene.Aspect, scene.Slot.Value, scene.Subslot);
                }
                else
                {
                    _builderEntry.Request(scene.Aspect);
                }
            }

            var effect = selection.EffectTarget;
            if (effect.HasValue)
            {
                _builderEntry.RequestEffect(effect.Value);
            }

            var play = selection.PlayTarget;
            if (play.HasValue)
            {
                _playEntry.Request(play.Value.Category, play.Value.OutfitId,
                                   allSaves: play.Value.AllSaves);
            }
        }
    }
}
