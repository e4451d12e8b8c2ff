using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;

namespace VelvoVo.ZenneLor.UI.Screens.Login
{
    /// <summary>
    /// Maps the login form onto the login use case. On success it goes to the agreement
    /// gate if anything is unaccepted, and otherwise to play or to key entry.
    /// </summary>
    public sealed class LoginPresenter
    {
        private readonly LoginView               _view;
        private readonly LoginUseCase            _loginUseCase;
        private readonly SessionStore            _sessionStore;
        private readonly ScreenRouter            _router;
        private readonly ILogger                 _logger;
        private readonly CheckBiometricAgeUseCase _checkBiometricAgeUseCase;
        private readonly AcceptAgreementUseCase  _acceptAgreementUseCase;
        private readonly LogoutUseCase           _logoutUseCase;
        private readonly PasswordResetIntent     _passwordResetIntent;
        private readonly IReadOnlyDictionary<string, string> _agreementTexts;
        private readonly LanguageStore           _languageStore;

        public LoginPresenter(
            LoginView                 view,
            LanguageStore             languageStore,
            LoginUseCase              loginUseCase,
            SessionStore              sessionStore,
            ScreenRouter              router,
            ILogger                   logger,
            CheckBiometricAgeUseCase  checkBiometricAgeUseCase,
            AcceptAgreementUseCase    acceptAgreementUseCase,
            LogoutUseCase             logoutUseCase,
            PasswordResetIntent       passwordResetIntent,
            IReadOnlyDictionary<string, string> agreementTexts,
            bool                      alreadyAuthenticated,
            string                    launcherRefusal)
        {
            _view                    = view;
            _languageStore           = languageStore;
            _loginUseCase            = loginUseCase;
            _sessionStore            = sessionStore;
            _router                  = router;
            _logger                  = logger;
            _checkBiometricAgeUseCase = checkBiometricAgeUseCase;
            _acceptAgreementUseCase  = acceptAgreementUseCase;
            _logoutUseCase           = logoutUseCase;
            _passwordResetIntent     = passwordResetIntent;
            _agreementTexts          = agreementTexts;

            _view.LoginSubmitted += OnLoginSubmitted;
            _view.ForgotPasswordClicked += OnForgotPasswordClicked;
            _view.CreateAccountClicked += OnCreateAccountClicked;

            // A finished reset hands us the email to sign in with. Offer it, and let the
            // player type the password they just chose.
            var resetEmail = _passwordResetIntent.ConsumeResetEmail();

            if (resetEmail != null)
            {
                _view.PrefillEmail(resetEmail);
                _view.Render(new LoginViewState
                {
                    IsBusy        = false,
                    NoticeMessage = _languageStore.Translate("Your password has been changed. Sign in with your new password."),
                });
            }
            else if (!string.IsNullOrEmpty(launcherRefusal))
            {
                // The launcher will not start this session. Say why before anything else —
                // a player told nothing is told the game is broken.
                _view.Render(new LoginViewState { IsBusy = false, ErrorMessage = _languageStore.Translate(launcherRefusal) });
            }
            else
            {
                // Why we are at the login screen, if it is for no obvious reason. The
                // problem is painted over the form, not thrown at it.
                ShowSignOutReason();
            }

            // Signed in at launch, e.g. after an update introduced new terms.
            if (alreadyAuthenticated &&
                _sessionStore.IsLoggedIn &&
                _sessionStore.UnacceptedDocuments.Count > 0)
            {
                ShowAgreementGate(_sessionStore.UnacceptedDocuments);
            }
        }

        // ------------------------------------------------------------------

        private void ShowSignOutReason()
        {
            var message = _sessionStore.SignOutReason switch
            {
                SignOutReason.SessionEnded  => _languageStore.Translate("Your session has ended. Please sign in again."),
                SignOutReason.OfflineTooLong => _languageStore.Translate("You need to go online to keep using ZenneLor. " +
                                               "Connect to the internet and sign in."),
                _                           => null,
            };

            if (message == null)
            {
                return;
            }

            _view.Render(new LoginViewState { IsBusy = false, ErrorMessage = message });
        }

        /// <summary>
        /// Moves past a successful sign-in: to the agreement gate if anything is
        /// unaccepted, otherwise to play, or to key entry for an account without access.
        /// </summary>
        private void ContinueSignedIn()
        {
            var unaccepted = _sessionStore.UnacceptedDocuments;

            if (unaccepted.Count > 0)
            {
                ShowAgreementGate(unaccepted);
                return;
            }

            _router.Show(_sessionStore.HasAccess ? ScreenId.Play : ScreenId.EnterKey, recordHistory: true);
        }

        private void ShowAgreementGate(IReadOnlyList<string> documents)
        {
            _logger.Log($"Asking to accept: {string.Join(", ", documents)}.");

            var gate = new AgreementGate(
                _view,
                _languageStore,
                documents,
                _agreementTexts,
                _checkBiometricAgeUseCase.Execute,
                _acceptAgreementUseCase.ExecuteAsync,
                exitLabel: _languageStore.Translate("Sign Out"));

            gate.Completed += ContinueSignedIn;
            gate.ExitClicked += _logoutUseCase.Execute;
            gate.Start();
        }

        private void OnLoginSubmitted(string username, string password)
        {
            _ = HandleLoginAsync(username, password);
        }

        private async Task HandleLoginAsync(string username, string password)
        {
            _view.Render(new LoginViewState { IsBusy = true });

            var result = await _loginUseCase.ExecuteAsync(username, password);

            if (!result.IsSuccess)
            {
                _view.Render(new LoginViewState { IsBusy = false, ErrorMessage = _languageStore.Translate(result.Error) });
                return;
            }

            ContinueSignedIn();
        }

        private void OnCreateAccountClicked()
        {
            _router.Show(ScreenId.CreateAccount, recordHistory: true);
        }

        private void OnForgotPasswordClicked(string email)
        {
            _passwordResetIntent.RequestReset(email);
            _router.Show(ScreenId.ResetPassword, recordHistory: true);
        }
    }
}
