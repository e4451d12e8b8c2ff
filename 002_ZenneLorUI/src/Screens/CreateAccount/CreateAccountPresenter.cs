/*
 * Drives a two-step sign-up: a Form step collects email, passwords and product key, and a Confirm
 * step takes an emailed code. The constructor subscribes to view events, renders the Form step,
 * and starts an AgreementGate. The gate's accept callback adds each accepted document to
 * `_acceptedDocuments`, and that set is sent with both the code request and the registration. A
 * successful code request stores the form in `_form` and a translated notice in `_notice`, which
 * the confirm and resend handlers reuse. After registration, the session store decides whether the
 * user goes to Login, Play or EnterKey.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;

namespace VelvoVo.ZenneLor.UI.Screens.CreateAccount
{
    public sealed class CreateAccountPresenter
    {
        private readonly CreateAccountView _view;
        private readonly LanguageStore _languageStore;
        private readonly RequestSignUpCodeUseCase _requestSignUpCodeUseCase;
        private readonly RegisterUseCase _registerUseCase;
        private readonly CheckBiometricAgeUseCase _checkBiometricAgeUseCase;
        private readonly SessionStore _sessionStore;
        private readonly AuthEntryIntent _authEntry;
        private readonly ScreenRouter _router;
        /// <summary>
        /// These agreement texts are passed unchanged to the AgreementGate for display.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _agreementTexts;
        /// <summary>
        /// A set, so accepting the same document twice keeps one entry. Nothing shown here clears
        /// it.
        /// </summary>
        private readonly HashSet<string> _acceptedDocuments = new();
        /// <summary>
        /// Assigned only after a successful code request. Resend and confirm both read it.
        /// </summary>
        private SubmittedForm _form;
        /// <summary>
        /// Holds the last success notice so that busy and error renders on the Confirm step can
        /// keep showing it.
        /// </summary>
        private string _notice;

        public CreateAccountPresenter(
            CreateAccountView view,
            LanguageStore languageStore,
            RequestSignUpCodeUseCase requestSignUpCodeUseCase,
            RegisterUseCase registerUseCase,
            CheckBiometricAgeUseCase checkBiometricAgeUseCase,
            SessionStore sessionStore,
            AuthEntryIntent authEntry,
            ScreenRouter router,
            IReadOnlyDictionary<string, string> agreementTexts)
        {
            _view = view;
            _languageStore = languageStore;
            _requestSignUpCodeUseCase = requestSignUpCodeUseCase;
            _registerUseCase = registerUseCase;
            _checkBiometricAgeUseCase = checkBiometricAgeUseCase;
            _sessionStore = sessionStore;
            _authEntry = authEntry;
            _router = router;
            _agreementTexts = agreementTexts;
            _view.SubmitClicked += OnSubmitClicked;
            _view.ConfirmClicked += OnConfirmClicked;
            _view.ResendCodeClicked += OnResendCodeClicked;
            _view.ChangeEmailClicked += OnChangeEmailClicked;
            _view.SignInClicked += OnSignInClicked;
            _view.Render(new CreateAccountViewState { Step = CreateAccountStep.Form });

            // The gate receives the legal document list, their texts, the age check and the local
            // accept callback. Its back button is labelled with the translated "Back".
            var agreements = new AgreementGate(
                _view,
                _languageStore,
                LegalDocuments.All,
                _agreementTexts,
                _checkBiometricAgeUseCase.Execute,
                AcceptBeforeSignUp,
                _languageStore.Translate("Back"));
            // Leaving the agreements goes to Login, the same as the sign-in link.
            agreements.ExitClicked += OnSignInClicked;
            agreements.Start();
        }

        // Record the documents locally; they are sent along with the sign-up requests.
        private Task<Result<bool>> AcceptBeforeSignUp(string document)
        {
            // Nothing is sent to a server here. The returned result is an already completed
            // `Ok(true)`.
            _acceptedDocuments.Add(document);
            return Task.FromResult(Result<bool>.Ok(true));
        }

        private void OnSubmitClicked(string email, string password, string confirmPassword, string productKey)
        {
            // A fresh snapshot is taken on every submit. Because the step starts as Form, a
            // failure keeps the user on the form.
            SendCodeAsync(new SubmittedForm(email, password, confirmPassword, productKey), CreateAccountStep.Form);
        }

        private void OnResendCodeClicked()
        {
            // A resend repeats the stored form from the Confirm step, so a failure stays on
            // Confirm.
            SendCodeAsync(_form, CreateAccountStep.Confirm);
        }

        private void OnConfirmClicked(string code)
        {
            // The task is discarded, as in the other handlers, because the event handler returns
            // void.
            CreateAccountAsync(code);
        }

        private async Task SendCodeAsync(SubmittedForm form, CreateAccountStep fromStep)
        {
            // Keep the "code sent" notice visible through a resend attempt.
            string notice = fromStep == CreateAccountStep.Confirm ? _notice : null;
            // From Form the notice is null; from Confirm the earlier "code sent" text stays
            // visible while busy.
            _view.Render(new CreateAccountViewState { Step = fromStep, IsBusy = true, NoticeMessage = notice });

            Result<bool> result = await _requestSignUpCodeUseCase.ExecuteAsync(
                form.Email, form.Password, form.ConfirmPassword, form.ProductKey, _acceptedDocuments);
            // On failure the user stays on the starting step, busy is cleared, and the translated
            // error appears beside any kept notice.
            if (!result.IsSuccess)
            {
                _view.Render(new CreateAccountViewState
                {
                    Step = fromStep,
                    ErrorMessage = _languageStore.Translate(result.Error),
                    NoticeMessage = notice,
                });
                return;
            }

            // Only a successful request replaces `_form`, so a failed resubmit leaves the earlier
            // form in use for confirm.
            _form = form;
            string email = form.Email.Trim();
            // A first request gets the "sent a code" text and a resend gets the "new code" text.
            // The email is filled into {0}.
            _notice = fromStep == CreateAccountStep.Form
                ? _languageStore.Translate("We've sent a code to {0}. Enter it below to finish creating your account.", email)
                : _languageStore.Translate("We've sent a new code to {0}. Only the newest code works.", email);
            _view.Render(new CreateAccountViewState { Step = CreateAccountStep.Confirm, NoticeMessage = _notice });
        }

        private async Task CreateAccountAsync(string code)
        {
            // The notice stays visible while registration runs.
            _view.Render(new CreateAccountViewState { Step = CreateAccountStep.Confirm, IsBusy = true, NoticeMessage = _notice });

            // Registration resends every stored form field and the accepted documents together
            // with the entered code.
            Result<bool> result = await _registerUseCase.ExecuteAsync(
                _form.Email, _form.Password, _form.ConfirmPassword, _form.ProductKey, _acceptedDocuments, code);
            if (!result.IsSuccess)
            {
                _view.Render(new CreateAccountViewState
                {
                    Step = CreateAccountStep.Confirm,
                    ErrorMessage = _languageStore.Translate(result.Error),
                    NoticeMessage = _notice,
                });
                return;
            }

            // Without accepted agreements in the session, fall back to the login screen.
            if (!_sessionStore.HasAcceptedAgreements)
            {
                // The auth entry intent is set to true before Login is shown.
                _authEntry.Set(true);
                _router.Show(ScreenId.Login, recordHistory: true);
                return;
            }

            // A session with access goes to Play; otherwise the user is asked for a key.
            _router.Show(_sessionStore.HasAccess ? ScreenId.Play : ScreenId.EnterKey, recordHistory: true);
        }

        private void OnChangeEmailClicked()
        {
            // Only the view returns to the Form step. `_form` and `_notice` are kept until the
            // next successful code request.
            _view.Render(new CreateAccountViewState { Step = CreateAccountStep.Form });
        }

        private void OnSignInClicked()
        {
            _router.Show(ScreenId.Login, recordHistory: true);
        }

        /// <summary>
        /// An immutable snapshot of one submission, so resend and confirm use exactly what was
        /// sent.
        /// </summary>
        private sealed class SubmittedForm
        {
            public readonly string Email;
            public readonly string Password;
            public readonly string ConfirmPassword;
            public readonly string ProductKey;

            public SubmittedForm(string email, string password, string confirmPassword, string productKey)
            {
                // A null email becomes empty so that the later `Trim` cannot fail. The other
                // fields are stored as given.
                Email = email ?? string.Empty;
                Password = password;
                ConfirmPassword = confirmPassword;
                ProductKey = productKey;
            }
        }
    }
}
