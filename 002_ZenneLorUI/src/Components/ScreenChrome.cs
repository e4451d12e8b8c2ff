/*
 * Builds the shared primary navigation bar of a screen root. It paints the toggle boxes with a
 * gradient, hooks each nav button to a router destination behind an optional unsaved-changes
 * guard, marks the button for the screen being built as active, and asks for confirmation in a
 * translated modal before quitting. The bar's full or minimal look follows the layout store. The
 * collapse button asks a use case for the other size, the store's Changed event re-applies the
 * style classes, and that subscription is dropped once the root leaves its panel.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Layout;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Layout;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// Wires the shared primary navigation chrome of a screen root.
    /// </summary>
    public sealed class ScreenChrome
    {
        private readonly VisualElement _root;
        private readonly ScreenChromeContext _ctx;
        /// <summary>
        /// May be null when the root has no "nav-bar" element; ApplyLayout then changes nothing
        /// because of the null-conditional calls.
        /// </summary>
        private readonly VisualElement _navBar;

        /// <summary>
        ///   Wires a screen root's primary navigation chrome — toggle box
        ///   gradient, Nav1 buttons, social links, collapse toggle, quit.
        ///   <paramref name="activeScreen"/> is the screen being built; it drives
        ///   the buttons' active state.
        /// </summary>
        public ScreenChrome(
            VisualElement root,
            ScreenId activeScreen,
            ScreenChromeContext ctx)
        {
            _root = root;
            _ctx = ctx;
            _navBar = root.Q<VisualElement>("nav-bar");

            // Built once and shared by every element carrying the nav-toggle-box class.
            var gradient = new StyleBackground(PanelGradient.NavTopBox());
            root.Query<VisualElement>(className: "nav-toggle-box")
                .ForEach(box => box.style.backgroundImage = gradient);

            WireNav(activeScreen);
            WireCollapse();
            // Applied once before subscribing, so the current size shows immediately instead of
            // only after the next store change.
            ApplyLayout();
            _ctx.LayoutStore.Changed += ApplyLayout;
            // Without this unsubscribe the store would keep calling ApplyLayout on a bar that is
            // no longer shown.
            root.RegisterCallback<DetachFromPanelEvent>(
                _ => _ctx.LayoutStore.Changed -= ApplyLayout);
        }

        private void WireNav(ScreenId activeScreen)
        {
            var build = new NavItem(_root, "build");
            var play = new NavItem(_root, "play");
            var settings = new NavItem(_root, "settings");
            var campaign = new NavItem(_root, "campaign");
            var quit = new NavItem(_root, "quit");

            // Only the play button is checked. When it is missing, nothing below runs: no click
            // handlers, active states or social links. Any other single missing item is tolerated
            // through NavItem's null checks.
            if (!play.IsValid)
            {
                Debug.LogError("[ScreenChrome] Nav buttons not found — ensure the screen UXML instances NavigationBar.uxml as column 1.");
                return;
            }

            // Build opens whichever builder hosts the last aspect the selection store remembers,
            // for example Location or Environment leads to SetBuilder and any other aspect to
            // CharacterBuilder.
            build.OnClicked(() => Navigate(() =>
                _ctx.Router.Show(BuilderRouting.ScreenForAspect(_ctx.BuilderSelectionStore.LastAspect))));
            play.OnClicked(() => Navigate(() =>
                _ctx.Router.Show(ScreenId.Play)));
            settings.OnClicked(() => Navigate(() =>
                _ctx.Router.Show(ScreenId.Settings)));
            campaign.OnClicked(() => Navigate(() =>
                _ctx.Router.Show(ScreenId.Campaign)));
            // Quit does not go through Navigate, so the unsaved-changes guard is not asked; the
            // confirm modal stands in for it.
            quit.OnClicked(ConfirmQuit);

            // Build stays highlighted on any of the three builder screens.
            var buildActive = activeScreen == ScreenId.CharacterBuilder
                           || activeScreen == ScreenId.SetBuilder
                           || activeScreen == ScreenId.PostEffectsBuilder;
            build.SetActive(buildActive);
            play.SetActive(activeScreen == ScreenId.Play);
            settings.SetActive(activeScreen == ScreenId.Settings);
            campaign.SetActive(activeScreen == ScreenId.Campaign);

            // Official social links: the globe links the homepage, the Discord icon the
            // community invite, and the "?" button the presale FAQ. Tap-opens through
            // Application.OpenURL.
            WireSocial("nav-icon-web", "https://www.homepage.example/");
            WireSocial("nav-icon-discord", "https://discord.com/invite/DISCORD_INVITE_CODE");
            WireSocial("nav-icon-support", "https://www.homepage.example/presale-faq");
        }

        // Every Nav1 destination goes through the shell guard, so leaving a builder with
        // unsaved changes asks first.
        private void Navigate(Action go)
        {
            // When the guard's interceptor takes the navigation, Intercept returns true and go
            // runs only if that interceptor later calls it. With no guard, or a guard whose
            // interceptor is cleared, go runs right away.
            if (_ctx.NavigationGuard == null || !_ctx.NavigationGuard.Intercept(go))
            {
                go();
            }
        }

        private void WireSocial(string buttonName, string url)
        {
            // A missing button is skipped silently; each handler keeps its own url.
            var button = _root.Q<Button>(buttonName);
            if (button != null)
            {
                button.clicked += () => Application.OpenURL(url);
            }
        }

        private void WireCollapse()
        {
            var toggle = _root.Q<Button>("nav-collapse-toggle");
            if (toggle != null)
            {
                toggle.clicked += TogglePrimaryNavSize;
            }
        }

        private void ApplyLayout()
        {
            // Any size other than Minimal counts as full, and both classes are set every time so
            // exactly one of them is on.
            var minimal = _ctx.LayoutStore.PrimaryNavSize == PrimaryNavSize.Minimal;
            _navBar?.EnableInClassList("nav-bar--minimal", minimal);
            _navBar?.EnableInClassList("nav-bar--full", !minimal);
        }

        private void TogglePrimaryNavSize()
        {
            // Full becomes Minimal, any other value becomes Full. The bar itself is not restyled
            // here; it changes when the store raises Changed and ApplyLayout runs.
            var next = _ctx.LayoutStore.PrimaryNavSize == PrimaryNavSize.Full
                ? PrimaryNavSize.Minimal
                : PrimaryNavSize.Full;
            _ctx.SetPrimaryNavSize.Execute(next);
        }

        private void ConfirmQuit()
        {
            // The modal is a child of the root, and each of its two outcomes removes it again, so
            // it never stays behind. On confirm it is removed before the app is asked to quit.
            var modal = new ConfirmModal(
                _ctx.LanguageStore.Translate("Are you sure you want to quit the app?"),
                _ctx.LanguageStore.Translate("Quit"),
                _ctx.LanguageStore.Translate("Cancel"));
            modal.AddToClassList("confirm-modal--quit");
            modal.Confirmed += () =>
            {
                modal.RemoveFromHierarchy();
                Quit();
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _root.Add(modal);
        }

        private static void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Looks up three elements per destination from one slug: the button "nav-item-" plus slug,
        /// and its wrapper and frame named the same way. Any of them may be null.
        /// </summary>
        private sealed class NavItem
        {
            private readonly Button _button;
            private readonly VisualElement _wrapper;
            private readonly VisualElement _frame;

            public NavItem(VisualElement root, string slug)
            {
                _button = root.Q<Button>("nav-item-" + slug);
                _wrapper = root.Q<VisualElement>("nav-item-wrapper-" + slug);
                _frame = root.Q<VisualElement>("nav-item-frame-" + slug);
            }

            /// <summary>
            /// Only the button decides validity; a missing wrapper or frame just loses its styling.
            /// </summary>
            public bool IsValid => _button != null;

            public void OnClicked(Action handler)
            {
                if (_button != null)
                {
                    _button.clicked += handler;
                }
            }

            public void SetActive(bool isActive)
            {
                // Each element gets its own active class; elements that were not found are
                // skipped.
                _button?.EnableInClassList("primary-button--active", isActive);
                _wrapper?.EnableInClassList("nav-item-wrapper--active", isActive);
                _frame?.EnableInClassList("primary-button-frame--active", isActive);
            }
        }
    }

    /// <summary>
    /// The stores and use cases a screen root needs to wire its primary navigation chrome
    /// through <see cref="ScreenChrome"/>.
    /// </summary>
    public sealed class ScreenChromeContext
    {
        /// <summary>
        /// ScreenChrome reads Router, LayoutStore, SetPrimaryNavSize, BuilderSelectionStore and
        /// LanguageStore without null checks, so they must be set; NavigationGuard is the only one
        /// it checks for null.
        /// </summary>
        public ScreenRouter Router { get; init; }
        public LayoutStore LayoutStore { get; init; }
        public SetPrimaryNavSizeUseCase SetPrimaryNavSize { get; init; }
        public BuilderSelectionStore BuilderSelectionStore { get; init; }
        public SessionStore SessionStore { get; init; }
        public GearLoadStore GearLoadStore { get; init; }
        /// <summary>Optional; when set, leaving a builder runs through the shell's unsaved-changes guard.</summary>
        public NavigationGuard NavigationGuard { get; init; }

        /// <summary>
        /// The language store used to translate the chrome's own texts, such as the quit confirmation.
        /// </summary>
        public LanguageStore LanguageStore { get; init; }
    }
}
