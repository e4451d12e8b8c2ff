/*
 * Drives a two-step password reset screen. The view raises events, the presenter runs the matching
 * use case asynchronously, and it answers each one by rendering a fresh ResetPasswordViewState. A
 * successful code request moves the screen to the Reset step and stores the trimmed email and a
 * translated notice, and later resends and the reset itself reuse both. A successful reset reports
 * that email to the PasswordResetIntent and routes to the login screen.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Navigation;

namespace VelvoVo.ZenneLor.UI.Screens.ResetPassword
{
    public sealed class ResetPasswordPresenter
    {
        private readonly ResetPasswordView _view;
        private readonly LanguageStore _languageStore;
        private readonly RequestPasswordResetUseCase _requestPasswordResetUseCase;
        private readonly ResetPasswordUseCase _resetPasswordUseCase;
        private readonly ScreenRouter _router;
        private readonly PasswordResetIntent _passwordResetIntent;
        /// <summary>
        /// Trimmed email from the last successful code request; resend and reset send this value,
        /// not whatever the email field now holds.
        /// </summary>
        private string _email;
        /// <summary>
        /// Notice shown on the Reset step, kept so that busy and error renders on that step can
        /// show it again.
        /// </summary>
        private string _notice;

        public ResetPasswordPresenter(
            ResetPasswordView view,
            LanguageStore languageStore,
            RequestPasswordResetUseCase requestPasswordResetUseCase,
            ResetPasswordUseCase resetPasswordUseCase,
            ScreenRouter router,
            PasswordResetIntent passwordResetIntent)
        {
            _view = view;
            _languageStore = languageStore;
            _requestPasswordResetUseCase = requestPasswordResetUseCase;
            _resetPasswordUseCase = resetPasswordUseCase;
            _router = router;
            _passwordResetIntent = passwordResetIntent;

            _view.SendCodeClicked += OnSendCodeClicked;
            _view.ResendCodeClicked += OnResendCodeClicked;
            _view.ResetClicked += OnResetClicked;
            _view.ChangeEmailClicked += OnChangeEmailClicked;
            _view.SignInClicked += OnSignInClicked;

            _view.PrefillEmail(_passwordResetIntent.ConsumeEmailToReset());
            _view.Render(new ResetPasswordViewState { Step = ResetPasswordStep.Request });
        }

        private void OnSendCodeClicked(string email)
        {
            // The task is discarded so the click handler returns at once; the outcome reaches the
            // user only through the Render calls inside SendCodeAsync.
            _ = SendCodeAsync(email, ResetPasswordStep.Request);
        }

        private void OnResendCodeClicked()
        {
            // A resend starts from the Reset step, so the screen stays there and keeps the current
            // notice while the request runs.
            _ = SendCodeAsync(_email, ResetPasswordStep.Reset);
        }

        private void OnResetClicked(string code, string newPassword, string confirmPassword)
        {
            _ = ResetAsync(code, newPassword, confirmPassword);
        }

        private async Task SendCodeAsync(string email, ResetPasswordStep fromStep)
        {
            // Coming from the Request step there is no notice yet; from Reset the earlier notice
            // stays visible through the busy and error renders.
            var notice = fromStep == ResetPasswordStep.Reset ? _notice : null;
            _view.Render(new ResetPasswordViewState { Step = fromStep, IsBusy = true, NoticeMessage = notice });

            var result = await _requestPasswordResetUseCase.ExecuteAsync(email);
            // On failure the screen stays on the step it came from and shows the translated error.
            if (!result.IsSuccess)
            {
                _view.Render(new ResetPasswordViewState { Step = fromStep, ErrorMessage = _languageStore.Translate(result.Error), NoticeMessage = notice });
                return;
            }

            _email = email.Trim();
            // A first send asks for the code and new password, while a resend warns that only the
            // newest code works.
            _notice = fromStep == ResetPasswordStep.Request
                ? _languageStore.Translate("If there's an account for {0}, we've sent it a code. Enter it below with a new password.", _email)
                : _languageStore.Translate("If there's an account for {0}, we've sent it a new code. Only the newest code works.", _email);
            // Going from Request to Reset makes the view clear the code and password fields; a
            // resend stays on Reset and keeps them.
            _view.Render(new ResetPasswordViewState { Step = ResetPasswordStep.Reset, NoticeMessage = _notice });
        }

        private async Task ResetAsync(string code, string newPassword, string confirmPassword)
        {
            _view.Render(new ResetPasswordViewState { Step = ResetPasswordStep.Reset, IsBusy = true, NoticeMessage = _notice });

            var result = await _resetPasswordUseCase.ExecuteAsync(
                _email,
                code,
                newPassword,
                confirmPassword);

            if (!result.IsSuccess)
            {
                _view.Render(new ResetPasswordViewState { Step = ResetPasswordStep.Reset, ErrorMessage = _languageStore.Translate(result.Error), NoticeMessage = _notice });
                return;
            }

            // The email is handed on only after success, and then login is shown with history
            // recorded.
            _passwordResetIntent.ReportReset(_email);
            _router.Show(ScreenId.Login, recordHistory: true);
        }

        private void OnChangeEmailClicked()
        {
            // Only the view changes; _email and _notice keep their values until the next
            // successful send replaces them.
            _view.Render(new ResetPasswordViewState { Step = ResetPasswordStep.Request });
        }

        private void OnSignInClicked()
        {
            _router.Show(ScreenId.Login, recordHistory: true);
        }
    }
}
