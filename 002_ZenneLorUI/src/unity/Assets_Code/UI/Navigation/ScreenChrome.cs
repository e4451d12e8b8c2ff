/*
 * Builds the bottom navigation chrome for one screen. The constructor finds the nav bar, the
 * secondary nav and the reveal handle under the given root, paints the shared gradient, and wires
 * the navigation, collapse and social buttons. It then applies the current layout once and
 * subscribes to LayoutStore.Changed. Collapse clicks only call the size use cases; the bar is
 * restyled solely in ApplyLayout, which runs at construction and on each Changed event. Navigation
 * clicks pass through the NavigationGuard before the router shows a screen, and the subscription
 * is dropped when the root detaches from its panel.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Layout;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Layout;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{

    /// <summary>
    /// Injected services the bottom nav bar needs for navigation and layout. Passed by a screen
    /// at Init so nav buttons can route, cycle the primary-nav size, and expand the secondary nav.
    /// </summary>
    public sealed class ScreenChromeContext
    {
        public ScreenRouter                Router              { get; init; }
        public LayoutStore                 LayoutStore         { get; init; }
        public SetPrimaryNavSizeUseCase    SetPrimaryNavSize   { get; init; }
        public SetSecondaryNavSizeUseCase  SetSecondaryNavSize { get; init; }
        public BuilderSelectionStore       BuilderSelectionStore { get; init; }
        public SessionStore                SessionStore        { get; init; }
        public GearLoadStore               GearLoadStore       { get; init; }
        /// <summary>
        /// This is the only context member that is checked for null; when it is null, Navigate runs
        /// every navigation immediately.
        /// </summary>
        public NavigationGuard             NavigationGuard     { get; init; }
    }

    /// <summary>
    /// Shared behavior for the bottom nav bar. Column 1 holds the collapsible
    /// primary nav (Build / Play / Settings / Campaign / Quit) and column 3 the
    /// social links (Web / Discord / Support). A screen passes its own root and
    /// marks itself active.
    /// </summary>
    public sealed class ScreenChrome
    {
        private readonly VisualElement _root;
        private readonly ScreenChromeContext _ctx;
        private readonly VisualElement _navBar;
        private readonly VisualElement _secondaryNav;
        private readonly VisualElement _revealHandle;
        /// <summary>
        /// When false, the secondary toggle is never wired and ApplyLayout never adds the minimal
        /// class, so the secondary nav stays full whatever size the store holds.
        /// </summary>
        private readonly bool _secondaryNavCollapsible;

        public ScreenChrome(VisualElement root, ScreenId activeScreen, ScreenChromeContext ctx,
                            bool secondaryNavCollapsible = true)
        {
            _root = root;
            _ctx  = ctx;
            _secondaryNavCollapsible = secondaryNavCollapsible;

            // Any of these lookups returns null when the screen's UXML lacks that element; every
            // later use of these three fields checks for null first.
            _navBar       = root.Q<VisualElement>("nav-bar");
            _secondaryNav = root.Q<VisualElement>("app-secondary-nav");
            _revealHandle = root.Q<VisualElement>("app-nav-reveal-handle");

            // The navbar's own gradient, shared by the nav toggle boxes and the reveal
            // handle; the handle clears it while hovered and restores it on leave.
            StyleBackground navbarBackground = new StyleBackground(PanelGradient.NavTopBox());
            root.Query<VisualElement>(className: "nav-toggle-box").ForEach(
                box => box.style.backgroundImage = navbarBackground);

            if (_revealHandle != null)
            {
                _revealHandle.style.backgroundImage = navbarBackground;
                _revealHandle.RegisterCallback<PointerEnterEvent>(_ =>
                    _revealHandle.style.backgroundImage = StyleKeyword.Null);
                _revealHandle.RegisterCallback<PointerLeaveEvent>(_ =>
                    _revealHandle.style.backgroundImage = navbarBackground);
            }

            // WireNav returns early when the Play button is missing, but collapse wiring and the
            // first layout pass still run.
            WireNav(activeScreen);
            WireCollapse();
            ApplyLayout();

            // The subscription is made after the first ApplyLayout, and the detach callback
            // removes it so the store stops calling a chrome whose root has left the panel.
            _ctx.LayoutStore.Changed += ApplyLayout;
            root.RegisterCallback<DetachFromPanelEvent>(_ => _ctx.LayoutStore.Changed -= ApplyLayout);
        }

        private void WireNav(ScreenId activeScreen)
        {
            var build   = new NavItem(_root, "build");
            var play    = new NavItem(_root, "play");
            var settings = new NavItem(_root, "settings");
            var campaign = new NavItem(_root, "campaign");
            var quit    = new NavItem(_root, "quit");

            // Only the Play button is tested; a missing Build, Settings, Campaign or Quit entry is
            // tolerated because NavItem skips null parts.
            if (!play.IsValid)
            {
                Debug.LogError("[ScreenChrome] Nav buttons not found — ensure the screen UXML instances NavigationBar.uxml as column 1.");
                return;
            }

            // The builder target is resolved when the button is clicked, from the last selected
            // aspect at that moment, not when it is wired.
            build.OnClicked(() => Navigate(
                () => _ctx.Router.Show(BuilderRouting.ScreenForAspect(_ctx.BuilderSelectionStore.LastAspect))));
            play.OnClicked(()    => Navigate(() => _ctx.Router.Show(ScreenId.Play)));
            settings.OnClicked(() => Navigate(() => _ctx.Router.Show(ScreenId.Settings)));
            campaign.OnClicked(() => Navigate(() => _ctx.Router.Show(ScreenId.Campaign)));
            quit.OnClicked(()     => ConfirmQuit());

            // Three builder screens share the single Build entry, so it is marked active on any of
            // them; Quit never gets an active state.
            bool isBuilder = activeScreen == ScreenId.CharacterBuilder
                          || activeScreen == ScreenId.SetBuilder
                          || activeScreen == ScreenId.PostEffectsBuilder;
            build.SetActive(isBuilder);
            play.SetActive(activeScreen == ScreenId.Play);
            settings.SetActive(activeScreen == ScreenId.Settings);
            campaign.SetActive(activeScreen == ScreenId.Campaign);

            WireSocial("nav-icon-web",     "https://www.product.example/");
            WireSocial("nav-icon-discord", "https://discord.com/invite/EXAMPLE");
            WireSocial("nav-icon-support", "https://www.product.example/presale-faq");
        }

        /// <summary>Runs a primary-nav navigation through the unsaved-changes guard:
        /// an interceptor may hold the navigation until the player confirms (or cancels it).
        /// With no interceptor registered <see cref="NavigationGuard.Intercept"/> declines
        /// and the navigation runs inline. Quit and social links are not guarded.</summary>
        private void Navigate(Action go)
        {
            // A true result from Intercept means the guard has taken the action and decides itself
            // whether to run it; false, or a missing guard, runs it here.
            if (_ctx.NavigationGuard == null || !_ctx.NavigationGuard.Intercept(go))
                go();
        }

        private void WireSocial(string buttonName, string url)
        {
            var button = _root.Q<Button>(buttonName);
            // A missing social button is skipped silently, with no error logged.
            if (button != null)
                button.clicked += () => Application.OpenURL(url);
        }

        private void WireCollapse()
        {
            var toggle = _root.Q<Button>("nav-collapse-toggle");
            if (toggle != null)
                toggle.clicked += CyclePrimaryNavSize;

            if (_secondaryNavCollapsible)
            {
                var secondaryToggle = _root.Q<Button>("secondary-nav-toggle");
                if (secondaryToggle != null)
                    secondaryToggle.clicked += ToggleSecondaryNavSize;
            }

            // Clicking the handle, which is only displayed while minimized, goes straight back to
            // Full instead of stepping through the cycle.
            if (_revealHandle != null)
                _revealHandle.RegisterCallback<ClickEvent>(_ =>
                    _ctx.SetPrimaryNavSize.Execute(PrimaryNavSize.Full));
        }

        private void ApplyLayout()
        {
            var primarySize = _ctx.LayoutStore.PrimaryNavSize;
            bool isMinimized = primarySize == PrimaryNavSize.Minimized;

            if (_navBar != null)
            {
                // Minimized hides the bar entirely; the size classes are only updated while the
                // bar is visible, so they keep their last values while it is hidden.
                _navBar.style.display = isMinimized ? DisplayStyle.None : DisplayStyle.Flex;

                if (!isMinimized)
                {
                    // Every size other than Minimal gets the full class: with Minimal,
                    // nav-bar--minimal is on and nav-bar--full off; with Full, the reverse.
                    _navBar.EnableInClassList("nav-bar--minimal", primarySize == PrimaryNavSize.Minimal);
                    _navBar.EnableInClassList("nav-bar--full",    primarySize != PrimaryNavSize.Minimal);
                }
            }

            if (_revealHandle != null)
                _revealHandle.style.display = isMinimized ? DisplayStyle.Flex : DisplayStyle.None;

            // The minimal class needs both a collapsible secondary nav and a Minimal size in the
            // store; either failing removes the class.
            _secondaryNav?.EnableInClassList("app-secondary-nav--minimal",
                _secondaryNavCollapsible && _ctx.LayoutStore.SecondaryNavSize == SecondaryNavSize.Minimal);
        }

        private void CyclePrimaryNavSize()
        {
            // The cycle runs Full to Minimal to Minimized and back to Full; any other value also
            // goes to Full.
            var next = _ctx.LayoutStore.PrimaryNavSize switch
            {
                PrimaryNavSize.Full    => PrimaryNavSize.Minimal,
                PrimaryNavSize.Minimal => PrimaryNavSize.Minimized,
                _                      => PrimaryNavSize.Full,
            };
            _ctx.SetPrimaryNavSize.Execute(next);
        }

        private void ToggleSecondaryNavSize()
        {
            // Any value other than Full, not only Minimal, switches to Full.
            var next = _ctx.LayoutStore.SecondaryNavSize == SecondaryNavSize.Full
                ? SecondaryNavSize.Minimal
                : SecondaryNavSize.Full;
            _ctx.SetSecondaryNavSize.Execute(next);
        }

        private void ConfirmQuit()
        {
            var modal = new ConfirmModal("Are you sure you want to quit the app?", "Quit", "Cancel");
            modal.AddToClassList("confirm-modal--quit");
            // Each handler removes the modal from the hierarchy first; only Confirmed then calls
            // Quit.
            modal.Confirmed += () => { modal.RemoveFromHierarchy(); Quit(); };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            // The modal is attached to this screen's root, so it is shown inside that root's
            // hierarchy.
            _root.Add(modal);
        }

        private static void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// One bottom-nav entry, resolved by slug. The entry is a <see cref="Button"/>
        /// with an optional wrapper and frame; <see cref="SetActive"/> toggles the
        /// active classes on all three.
        /// </summary>
        private sealed class NavItem
        {
            private readonly Button _button;
            private readonly VisualElement _wrapper;
            private readonly VisualElement _frame;

            public NavItem(VisualElement root, string slug)
            {
                _button  = root.Q<Button>("nav-item-" + slug);
                _wrapper = root.Q<VisualElement>("nav-item-wrapper-" + slug);
                _frame   = root.Q<VisualElement>("nav-item-frame-" + slug);
            }

            /// <summary>
            /// Only the button decides validity; the wrapper and frame are optional, and SetActive
            /// skips any that are null.
            /// </summary>
            public bool IsValid => _button != null;

            public void OnClicked(Action handler)
            {
                // With no button found, the handler is never attached and clicks on this entry do
                // nothing.
                if (_button != null)
                    _button.clicked += handler;
            }

            public void SetActive(bool isActive)
            {
                _button?.EnableInClassList("primary-button--active", isActive);
                _wrapper?.EnableInClassList("nav-item-wrapper--active", isActive);
                _frame?.EnableInClassList("primary-button-frame--active", isActive);
            }
        }
    }
}
