/*
 * Shows or hides an update button from the update store's state and the current screen, and opens
 * the About section of Settings when it is clicked. The constructor subscribes to store changes,
 * router screen changes and the button click, so visibility is recomputed whenever any of these
 * fire. Clicking goes through the navigation guard when one is present.
 */
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    public sealed class UpdateNotice
    {
        private const string ElementName = "update-notice";
        private const string VisibleClass = "update-notice--visible";

        private readonly Button _button;
        private readonly UpdateStore _store;
        private readonly ScreenRouter _router;
        private readonly NavigationGuard _navigationGuard;
        private readonly SettingsEntryIntent _settingsEntry;
        /// <summary>
        /// Starts false, so the constructor's first Apply hides the button until a ScreenChanged
        /// arrives.
        /// </summary>
        private bool _screenAllowsNotice;

        public UpdateNotice(VisualElement root, UpdateStore store, ScreenRouter router, NavigationGuard navigationGuard, SettingsEntryIntent settingsEntry)
        {
            _button = root.Q<Button>(ElementName);
            _store = store;
            _router = router;
            _navigationGuard = navigationGuard;
            _settingsEntry = settingsEntry;
            // If the button or store is missing, no handlers are attached and the notice does
            // nothing.
            if (_button == null || _store == null) return;
            _button.clicked += OpenAbout;
            _store.Changed += Apply;
            _router.ScreenChanged += OnScreenChanged;
            Apply();
        }

        private void OnScreenChanged(ScreenId screen)
        {
            // Only screens strictly between the two markers qualify, minus Settings: Build (10)
            // passes, Login (0) and Settings (16) do not.
            _screenAllowsNotice = screen > ScreenId.PreARScreens && screen < ScreenId.PostARScreens && screen != ScreenId.Settings;
            Apply();
        }

        private void Apply()
        {
            bool show = _screenAllowsNotice && _store.IsUpdateAvailable && !_store.IsLauncherManaged;
            _button.EnableInClassList(VisibleClass, show);
        }

        private void OpenAbout()
        {
            void Go() { _settingsEntry.RequestAbout(); _router.Show(ScreenId.Settings, true); }
            // With no guard, or when Intercept returns false, Go runs at once; otherwise Go is
            // handed to the guard and not called here.
            if (_navigationGuard == null || !_navigationGuard.Intercept(Go))
                Go();
        }
    }
}
