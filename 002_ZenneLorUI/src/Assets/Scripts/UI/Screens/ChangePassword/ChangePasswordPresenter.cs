/*
 * Drives the change-password screen. It subscribes to the view's submit and back events and
 * renders the initial idle state. On submit it shows a busy state, calls the change-password use
 * case, then either re-renders with the returned error or routes to the login screen. The username
 * field is hidden whenever the session store reports a logged-in user, and that flag is re-read on
 * every render. Back uses the navigation history when there is one and otherwise opens settings.
 */
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.UI.Navigation;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.UI.Screens.ChangePassword
{
    public sealed class ChangePasswordPresenter
    {
        private readonly ChangePasswordView _view;
        private readonly ChangePasswordUseCase _changePasswordUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ScreenRouter _router;
        private readonly BackNavigator _backNavigator;
        private readonly ILogger _logger;

        /// <summary>
        /// Subscribing before the first Render means the view is wired from the moment it is shown;
        /// the initial state is not busy and carries no error.
        /// </summary>
        public ChangePasswordPresenter(
            ChangePasswordView view,
            ChangePasswordUseCase changePasswordUseCase,
            SessionStore sessionStore,
            ScreenRouter router,
            BackNavigator backNavigator,
            ILogger logger)
        {
            _view = view;
            _changePasswordUseCase = changePasswordUseCase;
            _sessionStore = sessionStore;
            _router = router;
            _backNavigator = backNavigator;
            _logger = logger;

            _view.SubmitClicked += OnSubmitClicked;
            _view.BackClicked += OnBackClicked;
            _view.Render(new ChangePasswordViewState
            {
                IsBusy = false,
                HideUsernameField = _sessionStore.IsLoggedIn
            });
        }

        /// <summary>
        /// Starts the change flow and returns at once; the returned task is not kept, so the view's
        /// event returns before the use case finishes.
        /// </summary>
        private void OnSubmitClicked(string username, string oldPassword, string newPassword)
        {
            HandleChangePasswordAsync(username, oldPassword, newPassword);
        }

        private void OnBackClicked()
        {
            if (_backNavigator.CanGoBack)
            {
                _backNavigator.GoBack();
                return;
            }

            // With no history to pop, settings is opened directly as the fallback target.
            _router.Show(ScreenId.Settings, animated: true);
        }

        private async Task HandleChangePasswordAsync(string username, string oldPassword, string newPassword)
        {
            _view.Render(new ChangePasswordViewState
            {
                IsBusy = true,
                HideUsernameField = _sessionStore.IsLoggedIn
            });

            var result = await _changePasswordUseCase.ExecuteAsync(username, oldPassword, newPassword);

            if (!result.IsSuccess)
            {
                // Clearing busy re-enables the button only if the form is still valid, since the
                // view recomputes that itself.
                _view.Render(new ChangePasswordViewState { IsBusy = false, HideUsernameField = _sessionStore.IsLoggedIn, ErrorMessage = result.Error });
                return;
            }

            // On success the user is sent to login rather than back, with no further state
            // rendered on this screen.
            _router.Show(ScreenId.Login, animated: true);
        }
    }
}
