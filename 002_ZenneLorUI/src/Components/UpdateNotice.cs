/*
 * Shows or hides an "Update available" button by combining three inputs: the update store's flags,
 * a per-screen permission kept in _screenAllowsNotice, and the language store's translation of the
 * button text. Store, router and language changes each call back into Apply or ApplyText. Pressing
 * the button records an About request and then shows Settings, first offering that navigation to
 * the guard when one exists.
 */
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// The "Update available" capsule. Hidden until <see cref="UpdateStore"/> says a newer
    /// release exists and the app is not launcher-managed, and only shown on a range of
    /// screens other than <see cref="ScreenId.Settings"/>. Taps open Settings at its About
    /// section, going through <see cref="NavigationGuard"/> when one is given.
    /// </summary>
    public sealed class UpdateNotice
    {
        private const string ElementName = "update-notice";
        private const string VisibleClass = "update-notice--visible";

        private readonly Button _button;
        private readonly UpdateStore _store;
        private readonly LanguageStore _languageStore;
        private readonly ScreenRouter _router;
        private readonly NavigationGuard _navigationGuard;
        private readonly SettingsEntryIntent _settingsEntry;
        /// <summary>
        /// Starts false, so the notice stays hidden until the router reports a screen.
        /// </summary>
        private bool _screenAllowsNotice;

        public UpdateNotice(VisualElement root, UpdateStore store,
                            LanguageStore languageStore, ScreenRouter router,
                            NavigationGuard navigationGuard, SettingsEntryIntent settingsEntry)
        {
            _button = root.Q<Button>(ElementName);
            _store = store;
            _languageStore = languageStore;
            _router = router;
            _navigationGuard = navigationGuard;
            _settingsEntry = settingsEntry;
            // With no button or store, nothing is subscribed and the notice stays inert.
            if (_button == null || _store == null) return;

            _button.clicked += OpenAbout;
            _store.Changed += Apply;
            _router.ScreenChanged += OnScreenChanged;
            _languageStore.Changed += ApplyText;
            Apply();
            ApplyText();
        }

        private void ApplyText()
        {
            _button.text = _languageStore.Translate("Update available");
        }

        private void OnScreenChanged(ScreenId screen)
        {
            // Relies on the ScreenId order: only screens strictly between the two marker values
            // qualify. Settings lies in that range but is excluded explicitly.
            _screenAllowsNotice =
                screen > ScreenId.PreARScreens && screen < ScreenId.PostARScreens
                && screen != ScreenId.Settings;
            Apply();
        }

        private void Apply()
        {
            var visible = _screenAllowsNotice && _store.IsUpdateAvailable && !_store.IsLauncherManaged;
            _button.EnableInClassList(VisibleClass, visible);
        }

        private void OpenAbout()
        {
            void Go()
            {
                _settingsEntry.RequestAbout();
                _router.Show(ScreenId.Settings, recordHistory: true);
            }
            // Intercept returning true means the guard has taken over and decides whether Go runs;
            // false, or a missing guard, navigates immediately.
            if (_navigationGuard == null || !_navigationGuard.Intercept(Go))
                Go();
        }
    }
}
