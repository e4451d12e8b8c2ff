using UnityEngine;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Navigation;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.UI.Screens.EnterKey
{
    /// <summary>
    /// The screen a signed-in player without access sees: redeem a product key, or sign out.
    ///
    /// Access can arrive through a redemption or through a session change, and either
    /// re-runs this screen's decision. The presenter is the one place that routes to
    /// <see cref="ScreenId.Play"/> from here, and does so at most once
    /// (<see cref="_continued"/>).
    /// </summary>
    public sealed class EnterKeyPresenter
    {
        private readonly EnterKeyView            _view;
        private readonly LanguageStore           _languageStore;
        private readonly RedeemProductKeyUseCase _redeemProductKeyUseCase;
        private readonly RefreshSessionUseCase   _refreshSessionUseCase;
        private readonly LogoutUseCase           _logoutUseCase;
        private readonly SessionStore            _sessionStore;
        private readonly ScreenRouter            _router;

        private bool   _isBusy;
        private bool   _continued;
        private string _errorMessage;
        private string _noticeMessage;

        public EnterKeyPresenter(
            EnterKeyView            view,
            LanguageStore           languageStore,
            RedeemProductKeyUseCase redeemProductKeyUseCase,
            RefreshSessionUseCase   refreshSessionUseCase,
            LogoutUseCase           logoutUseCase,
            SessionStore            sessionStore,
            ScreenRouter            router)
        {
            _view = view;
            _languageStore = languageStore;
            _redeemProductKeyUseCase = redeemProductKeyUseCase;
            _refreshSessionUseCase   = refreshSessionUseCase;
            _logoutUseCase           = logoutUseCase;
            _sessionStore            = sessionStore;
            _router                  = router;

            _view.ActivateClicked  += OnActivateClicked;
            _view.SignOutClicked   += OnSignOutClicked;
            _sessionStore.Changed  += OnSessionChanged;
            Application.focusChanged += OnFocusChanged;
            _view.RegisterCallback<DetachFromPanelEvent>(_ => OnDetached());

            Render();
        }

        private void OnDetached()
        {
            _sessionStore.Changed    -= OnSessionChanged;
            Application.focusChanged -= OnFocusChanged;
        }

        // ------------------------------------------------------------------

        private void Render()
        {
            _view.Render(new EnterKeyViewState
            {
                IsBusy        = _isBusy,
                ErrorMessage  = _errorMessage,
                NoticeMessage = _noticeMessage ?? (_sessionStore.IsOffline
                                ? _languageStore.Translate("You're offline. Connect to the internet to add your key.")
                                : null),
                AccountEmail  = _sessionStore.Email,
            });
        }

        /// <summary>
        /// A redemption attaches access, which flips <see cref="SessionStore.HasAccess"/>,
        /// which is this event. Or the session was lost and the access went with it — in
        /// which case rendering is all that remains to be done.
        /// </summary>
        private void OnSessionChanged()
        {
            if (ContinueIfAccess())
            {
                return;
            }

            Render();
        }

        /// <summary>
        /// The one place this screen moves on to the game, at most once, and only for a
        /// signed-in player with access.
        /// </summary>
        private bool ContinueIfAccess()
        {
            if (_continued || !_sessionStore.IsLoggedIn || !_sessionStore.HasAccess)
            {
                return false;
            }

            _continued = true;
            _router.Show(ScreenId.Play, recordHistory: true);
            return true;
        }

        /// <summary>
        /// Re-check the account when focus returns, so a change in access is noticed
        /// without the player reopening the game. Only while signed in, and not while
        /// busy, so a check cannot overtake the redemption in flight.
        /// </summary>
        private void OnFocusChanged(bool hasFocus)
        {
            if (!hasFocus || _isBusy || !_sessionStore.IsLoggedIn)
            {
                return;
            }

            _ = _refreshSessionUseCase.ExecuteAsync();
        }

        // ------------------------------------------------------------------

        private void OnActivateClicked(string productKey)
        {
            _ = HandleActivateAsync(productKey);
        }

        private async Task HandleActivateAsync(string productKey)
        {
            _isBusy = true;
            _errorMessage = null;
            _noticeMessage = null;
            Render();

            var result = await _redeemProductKeyUseCase.ExecuteAsync(productKey);

            _isBusy = false;

            // The session listener has already moved on to the game. A second render here
            // would paint over the screen that was just entered.
            if (_continued)
            {
                return;
            }

            if (!result.IsSuccess)
            {
                _errorMessage = _languageStore.Translate(result.Error);
                Render();
                return;
            }

            if (ContinueIfAccess())
            {
                return;
            }

            // Redeemed but not granting access: without a notice, nothing would seem to
            // have happened at all.
            _noticeMessage = _languageStore.Translate("{0} was added to your account. It doesn't include ZenneLor itself, so enter your ZenneLor key to start playing.", result.Value.name);
            Render();
        }

        private void OnSignOutClicked()
        {
            _logoutUseCase.Execute();
        }
    }
}
