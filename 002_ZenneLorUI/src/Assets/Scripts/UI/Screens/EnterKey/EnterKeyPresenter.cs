using System;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.EnterKey
{
    /// <summary>
    /// Owns the product-key step of onboarding: redeems a key and moves on to the Play screen
    /// once the session has access.
    /// </summary>
    public sealed class EnterKeyPresenter
    {
        const string OfflineNotice = "You're offline. Connect to the internet to add your key.";

        readonly EnterKeyView _view;
        readonly RedeemProductKeyUseCase _redeemProductKeyUseCase;
        readonly RefreshSessionUseCase _refreshSessionUseCase;
        readonly LogoutUseCase _logoutUseCase;
        readonly SessionStore _sessionStore;
        readonly ScreenRouter _router;

        bool _isBusy;
        bool _continued;
        string _errorMessage;
        string _noticeMessage;

        public EnterKeyPresenter(
            EnterKeyView view,
            RedeemProductKeyUseCase redeemProductKeyUseCase,
            RefreshSessionUseCase refreshSessionUseCase,
            LogoutUseCase logoutUseCase,
            SessionStore sessionStore,
            ScreenRouter router)
        {
            _view = view;
            _redeemProductKeyUseCase = redeemProductKeyUseCase;
            _refreshSessionUseCase = refreshSessionUseCase;
            _logoutUseCase = logoutUseCase;
            _sessionStore = sessionStore;
            _router = router;

            _view.ActivateClicked += OnActivateClicked;
            _view.SignOutClicked += OnSignOutClicked;
            _sessionStore.Changed += OnSessionChanged;

            // Backgrounding mid-checkout is the common case here: the user opens the store to buy
            // the key and comes back. Re-reading the session on return picks up entitlement changes
            // made on the website without making them guess.
            Application.focusChanged += OnFocusChanged;
            _view.RegisterCallback<DetachFromPanelEvent>(_ => OnDetached());

            Render();
        }

        void OnDetached()
        {
            _sessionStore.Changed -= OnSessionChanged;
            Application.focusChanged -= OnFocusChanged;
        }

        void Render()
        {
            _view.Render(new EnterKeyViewState
            {
                IsBusy = _isBusy,
                ErrorMessage = _errorMessage,
                NoticeMessage = _noticeMessage ?? (_sessionStore.IsOffline ? OfflineNotice : null),
                AccountEmail = _sessionStore.Email
            });
        }

        void OnSessionChanged()
        {
            if (ContinueIfAccess())
            {
                return;
            }
            Render();
        }

        bool ContinueIfAccess()
        {
            if (_continued || !_sessionStore.IsLoggedIn || !_sessionStore.HasAccess)
            {
                return false;
            }
            _continued = true;
            _router.Show(ScreenId.Play, addToHistory: true);
            return true;
        }

        void OnFocusChanged(bool hasFocus)
        {
            if (!hasFocus || _isBusy || !_sessionStore.IsLoggedIn)
            {
                return;
            }
            _ = _refreshSessionUseCase.ExecuteAsync();
        }

        void OnActivateClicked(string productKey)
        {
            _ = HandleActivateAsync(productKey);
        }

        async System.Threading.Tasks.Task HandleActivateAsync(string productKey)
        {
            _isBusy = true;
            _errorMessage = null;
            _noticeMessage = null;
            Render();

            var result = await _redeemProductKeyUseCase.ExecuteAsync(productKey);

            _isBusy = false;

            if (_continued)
            {
                // The refresh from redeem can land access on its own, which means the route has
                // already moved on while this await was still in flight.
                return;
            }

            if (!result.IsSuccess)
            {
                _errorMessage = result.Error;
                Render();
                return;
            }

            if (ContinueIfAccess())
            {
                return;
            }

            // A real key, just not one that includes ZenneLor itself. Say that plainly rather than
            // implying it was rejected.
            _noticeMessage = $"{result.Value.name} was added to your account. It doesn't include ZenneLor itself, so enter your ZenneLor key to start playing.";
            Render();
        }

        void OnSignOutClicked()
        {
            _logoutUseCase.Execute();
        }
    }
}
