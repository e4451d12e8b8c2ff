/*
 * Drives the account-creation screen. On construction it wires the view's submit and sign-in
 * events, renders an idle state and starts an agreement gate over all legal documents. The gate
 * uses the biometric age check and records each accepted document in a local set instead of
 * sending it. On submit it renders busy, registers with the form values and the accepted
 * documents, and shows the error on failure. On success it routes to login when the session still
 * lacks accepted agreements, marking the login as coming from account creation; otherwise it
 * routes to the dashboard or pathway depending on access.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Components;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.UI.Screens.CreateAccount
{
    public sealed class CreateAccountPresenter
    {
        private readonly CreateAccountView _view;
        private readonly RegisterUseCase _registerUseCase;
        private readonly CheckBiometricAgeUseCase _checkBiometricAgeUseCase;
        private readonly SessionStore _sessionStore;
        private readonly AuthEntryIntent _authEntry;
        private readonly ScreenRouter _router;
        private readonly IReadOnlyDictionary<string, string> _agreementTexts;
        /// <summary>
        /// Filled by the agreement gate before sign-up; as a HashSet, accepting the same document
        /// twice keeps one entry.
        /// </summary>
        private readonly HashSet<string> _acceptedDocuments = new();

        public CreateAccountPresenter(
            CreateAccountView view,
            RegisterUseCase registerUseCase,
            CheckBiometricAgeUseCase checkBiometricAgeUseCase,
            SessionStore sessionStore,
            AuthEntryIntent authEntry,
            ScreenRouter router,
            IReadOnlyDictionary<string, string> agreementTexts)
        {
            _view = view;
            _registerUseCase = registerUseCase;
            _checkBiometricAgeUseCase = checkBiometricAgeUseCase;
            _sessionStore = sessionStore;
            _authEntry = authEntry;
            _router = router;
            _agreementTexts = agreementTexts;

            _view.SubmitClicked += OnSubmitClicked;
            _view.SignInClicked += OnSignInClicked;
            _view.Render(new CreateAccountViewState { IsBusy = false });
            var gate = new AgreementGate(_view, LegalDocuments.All, _agreementTexts, _checkBiometricAgeUseCase.Execute, AcceptBeforeSignUp, "Back");
            // The gate's exit goes to the login screen, the same as the sign-in link.
            gate.ExitClicked += OnSignInClicked;
            gate.Start();
        }

        /// <summary>
        /// Acceptance is only recorded locally and always reports success; the set is sent later
        /// with the registration request.
        /// </summary>
        private Task<Contracts.Common.Result<bool>> AcceptBeforeSignUp(string document)
        {
            _acceptedDocuments.Add(document);
            return Task.FromResult(Contracts.Common.Result<bool>.Ok(true));
        }

        private void OnSubmitClicked(string email, string password, string confirmPassword, string productKey)
        {
            // Starts the submit flow without waiting on it, so the view's event returns before
            // registration completes.
            HandleSubmitAsync(email, password, confirmPassword, productKey);
        }

        private async Task HandleSubmitAsync(string email, string password, string confirmPassword, string productKey)
        {
            _view.Render(new CreateAccountViewState { IsBusy = true });

            var result = await _registerUseCase.ExecuteAsync(email, password, confirmPassword, productKey, _acceptedDocuments);

            if (!result.IsSuccess)
            {
                _view.Render(new CreateAccountViewState { IsBusy = false, ErrorMessage = result.Error });
                return;
            }

            if (!_sessionStore.HasAcceptedAgreements)
            {
                // Flags that login was reached from account creation before routing there.
                _authEntry.Set(fromCreateAccount: true);
                _router.Show(ScreenId.Login, animated: true);
                return;
            }

            // With agreements accepted, access decides the target: dashboard if the session has
            // access, pathway otherwise.
            _router.Show(_sessionStore.HasAccess ? ScreenId.Dashboard : ScreenId.Pathway, animated: true);
        }

        private void OnSignInClicked()
        {
            _router.Show(ScreenId.Login, animated: true);
        }
    }
}
