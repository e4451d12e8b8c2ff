using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Executes user-initiated "go back to the previous screen" requests. Pops the top entry
    /// off <see cref="NavigationHistory"/>, restores its captured selection through the entry
    /// intents, then routes to the screen without re-recording history.
    /// </summary>
    public sealed class BackNavigator
    {
        private readonly NavigationHistory _history;
        private readonly ScreenRouter _router;
        private readonly BuilderEntryIntent _builderEntry;
        private readonly PlayEntryIntent _playEntry;
        private readonly NavigationGuard _navigationGuard;

        public BackNavigator(
            NavigationHistory history,
            ScreenRouter router,
            BuilderEntryIntent builderEntry,
            PlayEntryIntent playEntry,
            NavigationGuard navigationGuard)
        {
            _history = history;
            _router = router;
            _builderEntry = builderEntry;
            _playEntry = playEntry;
            _navigationGuard = navigationGuard;
        }

        public bool CanGoBack => _history.CanGoBack;

        public void SetCaptor(System.Func<SelectionSnapshot> captor) => _history.SetCaptor(captor);

        public void GoBack()
        {
            if (!_history.CanGoBack)
                return;

            var target = _history.Peek();

            // A registered guard gets a chance to confirm before the destination is committed.
            // On decline the entry stays on the stack; on confirm the closure runs the original body.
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

        private void Restore(SelectionSnapshot selection)
        {
            if (selection.BuilderTarget is { } builder)
            {
                if (builder.Slot is { } slot)
                    _builderEntry.Request(builder.Aspect, slot, builder.Subslot);
                else
                    _builderEntry.Request(builder.Aspect);
            }

            if (selection.EffectTarget is { } effect)
                _builderEntry.RequestEffect(effect);

            if (selection.PlayTarget is { } play)
                _playEntry.Request(play.Category, play.OutfitId);
        }
    }
}
