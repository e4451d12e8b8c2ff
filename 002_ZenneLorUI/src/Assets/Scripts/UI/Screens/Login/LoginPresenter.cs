/*
 * Drives the sign-in screen by listening to LoginView's events, running the login use case and
 * choosing which screen follows. At construction it shows exactly one message: either the
 * post-reset notice with a pre-filled email, or the reason the previous session ended. If the
 * session is already signed in with documents still unaccepted, it opens the agreement gate
 * straight away. After a successful login, ContinueSignedIn sends the user through the agreement
 * gate while any documents are pending, and otherwise to Play or EnterKey depending on access. The
 * gate calls ContinueSignedIn again when it completes, so the pending check repeats until nothing
 * is left.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;

namespace VelvoVo.ZenneLor.UI.Screens.Login
{
    public sealed class LoginPresenter
    {
        const string PasswordResetMessage = "Your password has been changed. Sign in with your new password.";

        readonly LoginView _view;
        readonly LoginUseCase _loginUseCase;
        readonly SessionStore _sessionStore;
        readonly ScreenRouter _router;
        readonly ILogger _logger;
        readonly CheckBiometricAgeUseCase _checkBiometricAgeUseCase;
        readonly AcceptAgreementUseCase _acceptAgreementUseCase;
        readonly LogoutUseCase _logoutUseCase;
        readonly PasswordResetIntent _passwordResetIntent;
        readonly IReadOnlyDictionary<string, string> _agreementTexts;

        public LoginPresenter(
            LoginView view,
            LoginUseCase loginUseCase,
            SessionStore sessionStore,
            ScreenRouter router,
            ILogger logger,
            CheckBiometricAgeUseCase checkBiometricAgeUseCase,
            AcceptAgreementUseCase acceptAgreementUseCase,
            LogoutUseCase logoutUseCase,
            PasswordResetIntent passwordResetIntent,
            IReadOnlyDictionary<string, string> agreementTexts,
            bool alreadyAuthenticated)
        {
            _view = view;
            _loginUseCase = loginUseCase;
            _sessionStore = sessionStore;
            _router = router;
            _logger = logger;
            _checkBiometricAgeUseCase = checkBiometricAgeUseCase;
            _acceptAgreementUseCase = acceptAgreementUseCase;
            _logoutUseCase = logoutUseCase;
            _passwordResetIntent = passwordResetIntent;
            _agreementTexts = agreementTexts;

            _view.LoginSubmitted += OnLoginSubmitted;
            _view.ForgotPasswordClicked += OnForgotPasswordClicked;
            _view.CreateAccountClicked += OnCreateAccountClicked;

            // A non-null email takes precedence: the sign-out reason is shown only when no reset
            // email is returned.
            var resetEmail = _passwordResetIntent.ConsumeResetEmail();
            if (resetEmail != null)
            {
                // The password was just changed. Pre-fill the email so signing back in is quick,
                // and explain the outcome.
                _view.PrefillEmail(resetEmail);
                _view.Render(new LoginViewState { IsBusy = false, NoticeMessage = PasswordResetMessage });
            }
            else
            {
                ShowSignOutReason();
            }

            // All three conditions must hold. The caller says the session is authenticated, the
            // store agrees, and at least one document is pending; otherwise the ordinary sign-in
            // form stays in front.
            if (alreadyAuthenticated && _sessionStore.IsLoggedIn && _sessionStore.UnacceptedDocuments.Count > 0)
            {
                ShowAgreementGate(_sessionStore.UnacceptedDocuments);
            }
        }

        void ShowSignOutReason()
        {
            // Only Expired and RequiresOnline produce text. Any other reason returns early with no
            // Render call, leaving the view in its constructed state.
            var message = _sessionStore.SignOutReason switch
            {
                SignOutReason.Expired => "Your session has ended. Please sign in again.",
                SignOutReason.RequiresOnline => "You need to go online to keep using ZenneLor. Connect to the internet and sign in.",
                _ => null
            };
            if (message == null)
            {
                return;
            }
            _view.Render(new LoginViewState { IsBusy = false, ErrorMessage = message });
        }

        void ContinueSignedIn()
        {
            // Re-read from the store on each call, so a gate that completes with documents still
            // pending opens another gate.
            var pending = _sessionStore.UnacceptedDocuments;
            if (pending.Count > 0)
            {
                ShowAgreementGate(pending);
                return;
            }

            // HasAccess picks Play; without it the user goes to EnterKey.
            _router.Show(_sessionStore.HasAccess ? ScreenId.Play : ScreenId.EnterKey, addToHistory: true);
        }

        void ShowAgreementGate(IReadOnlyList<string> documents)
        {
            _logger.Log($"Asking to accept: {string.Join(", ", documents)}.");

            // A new gate is built on every call. It is given the view, the pending document names,
            // the agreement texts, and the biometric-age check and accept use cases as delegates.
            var gate = new AgreementGate(
                _view,
                documents,
                _agreementTexts,
                _checkBiometricAgeUseCase.Execute,
                _acceptAgreementUseCase.ExecuteAsync,
                confirmLabel: "Sign Out");

            // Completion loops back into ContinueSignedIn. Exiting the gate signs out through the
            // logout use case instead of proceeding.
            gate.Completed += ContinueSignedIn;
            gate.ExitClicked += _logoutUseCase.Execute;
            gate.Start();
        }

        void OnLoginSubmitted(string username, string password)
        {
            // The task is discarded, so the event handler returns at once while the login
            // continues asynchronously.
            _ = HandleLoginAsync(username, password);
        }

        async System.Threading.Tasks.Task HandleLoginAsync(string username, string password)
        {
            // The busy state disables the login button while the request runs. On failure the next
            // Render clears busy and shows result.Error. On success no non-busy Render is issued
            // here, and ContinueSignedIn decides what comes next.
            _view.Render(new LoginViewState { IsBusy = true });

            var result = await _loginUseCase.ExecuteAsync(username, password);

            if (!result.IsSuccess)
            {
                _view.Render(new LoginViewState { IsBusy = false, ErrorMessage = result.Error });
                return;
            }

            ContinueSignedIn();
        }

        void OnCreateAccountClicked()
        {
            _router.Show(ScreenId.CreateAccount, addToHistory: true);
        }

        void OnForgotPasswordClicked(string email)
        {
            // Pass the typed email on so the Reset Password screen starts where Sign In left off.
            _passwordResetIntent.RequestReset(email);
            // RequestReset is called before the route change, so the intent already holds the
            // email when the reset screen opens.
            _router.Show(ScreenId.ResetPassword, addToHistory: true);
        }
    }
}
