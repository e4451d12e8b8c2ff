/*
 * Connects a change-password view to a use case that performs the change. The constructor
 * subscribes to the view's submit and back events and renders an idle form. A submit renders a
 * busy state, awaits the use case, and then either shows a translated error on the same screen or
 * opens the Login screen. Each render reads `_sessionStore.IsLoggedIn` again to decide whether the
 * username field is hidden.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Navigation;

namespace VelvoVo.ZenneLor.UI.Screens.ChangePassword
{
    public sealed class ChangePasswordPresenter
    {
        private readonly ChangePasswordView _view;
        private readonly LanguageStore _languageStore;
        private readonly ChangePasswordUseCase _changePasswordUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ScreenRouter _router;
        private readonly BackNavigator _backNavigator;
        private readonly ILogger _logger;

        public ChangePasswordPresenter(
            ChangePasswordView view,
            LanguageStore languageStore,
            ChangePasswordUseCase changePasswordUseCase,
            SessionStore sessionStore,
            ScreenRouter router,
            BackNavigator backNavigator,
            ILogger logger)
        {
            _view = view;
            _languageStore = languageStore;
            _changePasswordUseCase = changePasswordUseCase;
            _sessionStore = sessionStore;
            _router = router;
            _backNavigator = backNavigator;
            _logger = logger;

            // The handlers must be attached before any input arrives. Nothing in this class
            // detaches them, so the view keeps the presenter alive while it holds them.
            _view.SubmitClicked += OnSubmitClicked;
            _view.BackClicked += OnBackClicked;

            // The initial state is idle with no error. The username field is hidden when a session
            // is already logged in.
            _view.Render(new ChangePasswordViewState
            {
                IsBusy = false,
                HideUsernameField = _sessionStore.IsLoggedIn
            });
        }

        private void OnSubmitClicked(string username, string oldPassword, string newPassword)
        {
            // The view's event handler returns void, so the task is discarded. The handler returns
            // at the first await, and the rest of the work continues asynchronously.
            _ = HandleChangePasswordAsync(username, oldPassword, newPassword);
        }

        private void OnBackClicked()
        {
            // Back uses the navigation history when there is one. Otherwise it opens Settings and
            // records that step in history.
            if (_backNavigator.CanGoBack)
            {
                _backNavigator.GoBack();
                return;
            }

            _router.Show(ScreenId.Settings, recordHistory: true);
        }

        private async Task HandleChangePasswordAsync(string username, string oldPassword, string newPassword)
        {
            // The busy state is rendered before the use case starts, and no error is shown while
            // the request runs.
            _view.Render(new ChangePasswordViewState
            {
                IsBusy = true,
                HideUsernameField = _sessionStore.IsLoggedIn
            });

            Result<bool> result = await _changePasswordUseCase.ExecuteAsync(username, oldPassword, newPassword);
            if (!result.IsSuccess)
            {
                // On failure, busy is cleared and the error is passed through the language store
                // before display. The user stays on this screen.
                _view.Render(new ChangePasswordViewState
                {
                    IsBusy = false,
                    HideUsernameField = _sessionStore.IsLoggedIn,
                    ErrorMessage = _languageStore.Translate(result.Error)
                });
                return;
            }

            // On success the user is routed to Login, with the step recorded in history.
            _router.Show(ScreenId.Login, recordHistory: true);
        }
    }
}
