/*
 * Builds the reset screen from a UXML template and turns user input into events for a presenter,
 * holding only local validation and display state. The Request and Reset steps are two subtrees,
 * and Render switches between them. Each field change reruns Validate, which updates the password
 * strength bars. It enables the send and reset buttons only when input passes and no request is
 * busy. Clicks and Enter presses go through the same handlers, which mark the button as pressed
 * and then raise the event; a Render with IsBusy false clears that mark.
 */
using System;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.ResetPassword
{
    public sealed class ResetPasswordView : VisualElement
    {
        private readonly VisualElement _requestStep;
        private readonly VisualElement _resetStep;
        private readonly TextField _emailField;
        private readonly Label _requestErrorLabel;
        private readonly Button _sendCodeButton;
        private readonly VisualElement _sendCodeButtonFrame;
        private readonly Button _requestSignInButton;
        private readonly Label _codeSentLabel;
        private readonly TextField _codeField;
        private readonly TextField _newPasswordField;
        private readonly TextField _confirmPasswordField;
        private readonly Label _passwordRulesText;
        private readonly Label _resetErrorLabel;
        private readonly Button _resetButton;
        private readonly VisualElement _resetButtonFrame;
        private readonly Button _resendCodeButton;
        private readonly Button _changeEmailButton;
        /// <summary>
        /// One bar per UXML element strength-bar-1 to strength-bar-5; Validate fills as many as
        /// PasswordRules.PassedChecks reports.
        /// </summary>
        private readonly VisualElement[] _strengthBars = new VisualElement[5];
        /// <summary>
        /// Step from the last Render, compared with the next one to detect entry into the Reset
        /// step.
        /// </summary>
        private ResetPasswordStep _step;
        /// <summary>
        /// Set by Render; while it is true the send and reset buttons stay disabled and Enter does
        /// not submit.
        /// </summary>
        private bool _isBusy;

        public event Action<string> SendCodeClicked;
        public event Action<string, string, string> ResetClicked;
        public event Action ResendCodeClicked;
        public event Action ChangeEmailClicked;
        public event Action SignInClicked;

        public ResetPasswordView(VisualTreeAsset template, LanguageStore languageStore)
        {
            template.CloneTree(this);
            // Works on the cloned elements, so it must follow CloneTree.
            UxmlText.Translate(this, languageStore);
            style.flexGrow = 1;

            _requestStep = this.Q<VisualElement>("request-step");
            _resetStep = this.Q<VisualElement>("reset-step");
            _emailField = this.Q<TextField>("email-field");
            _requestErrorLabel = this.Q<Label>("request-error-label");
            _sendCodeButton = this.Q<Button>("send-code-button");
            _sendCodeButtonFrame = this.Q<VisualElement>("send-code-button-frame");
            _requestSignInButton = this.Q<Button>("request-sign-in-button");
            _codeSentLabel = this.Q<Label>("code-sent-label");
            _codeField = this.Q<TextField>("code-field");
            _newPasswordField = this.Q<TextField>("new-password-field");
            _confirmPasswordField = this.Q<TextField>("confirm-password-field");
            _passwordRulesText = this.Q<Label>("password-rules-text");
            _resetErrorLabel = this.Q<Label>("reset-error-label");
            _resetButton = this.Q<Button>("reset-button");
            _resetButtonFrame = this.Q<VisualElement>("reset-button-frame");
            _resendCodeButton = this.Q<Button>("resend-code-button");
            _changeEmailButton = this.Q<Button>("change-email-button");

            for (var i = 0; i < _strengthBars.Length; i++)
            {
                _strengthBars[i] = this.Q<VisualElement>($"strength-bar-{i + 1}");
            }

            // Error and notice labels start hidden; Render shows them only when it has text for
            // them.
            _requestErrorLabel.style.display = DisplayStyle.None;
            _resetErrorLabel.style.display = DisplayStyle.None;
            _codeSentLabel.style.display = DisplayStyle.None;

            _emailField.RegisterValueChangedCallback(_ => Validate());
            // The code field has its own handler because it reformats the typed text before
            // validating.
            _codeField.RegisterValueChangedCallback(OnCodeChanged);
            _newPasswordField.RegisterValueChangedCallback(_ => Validate());
            _confirmPasswordField.RegisterValueChangedCallback(_ => Validate());

            RegisterFieldFocus(_emailField, this.Q<VisualElement>("email-wrapper"));
            RegisterFieldFocus(_codeField, this.Q<VisualElement>("code-wrapper"));
            RegisterFieldFocus(_newPasswordField, this.Q<VisualElement>("new-password-wrapper"));
            RegisterFieldFocus(_confirmPasswordField, this.Q<VisualElement>("confirm-password-wrapper"));

            _sendCodeButton.clicked += OnSendCodeClicked;
            _resetButton.clicked += OnResetClicked;
            _resendCodeButton.clicked += () => ResendCodeClicked?.Invoke();
            _changeEmailButton.clicked += () => ChangeEmailClicked?.Invoke();
            _requestSignInButton.clicked += () => SignInClicked?.Invoke();

            // Enter in the email field or the confirm field submits like the matching button,
            // under the same busy and validity checks.
            SubmitOnEnter(_emailField, IsRequestValid, OnSendCodeClicked);
            SubmitOnEnter(_confirmPasswordField, IsResetValid, OnResetClicked);

            // Sets the first enabled state of both buttons from the fields as the template left
            // them.
            Validate();
        }

        public void PrefillEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            // Setting the value without notify skips the change callback, so Validate is called
            // directly to update the send button.
            _emailField.SetValueWithoutNotify(email.Trim());
            Validate();
        }

        public void Render(ResetPasswordViewState state)
        {
            // Only a move from Request to Reset clears the code and password fields; staying on
            // Reset after a resend or a failed reset keeps what the user typed.
            var enteringResetStep = state.Step == ResetPasswordStep.Reset && _step == ResetPasswordStep.Request;
            if (enteringResetStep)
            {
                ClearResetForm();
            }

            _step = state.Step;
            _isBusy = state.IsBusy;

            var inReset = state.Step == ResetPasswordStep.Reset;
            _requestStep.style.display = inReset ? DisplayStyle.None : DisplayStyle.Flex;
            _resetStep.style.display = inReset ? DisplayStyle.Flex : DisplayStyle.None;

            // While busy, the pressed look set by the click handler stays; any non-busy render
            // removes it from both buttons.
            if (!state.IsBusy)
            {
                ShowPressed(_sendCodeButton, _sendCodeButtonFrame, false);
                ShowPressed(_resetButton, _resetButtonFrame, false);
            }

            _resendCodeButton.SetEnabled(!state.IsBusy);
            _changeEmailButton.SetEnabled(!state.IsBusy);
            _requestSignInButton.SetEnabled(!state.IsBusy);

            // The error goes on the current step's label and the other step's label is hidden, so
            // an old error cannot reappear after switching steps.
            var currentErrorLabel = inReset ? _resetErrorLabel : _requestErrorLabel;
            var staleErrorLabel = inReset ? _requestErrorLabel : _resetErrorLabel;
            var hasError = !string.IsNullOrEmpty(state.ErrorMessage);
            currentErrorLabel.text = state.ErrorMessage ?? string.Empty;
            currentErrorLabel.style.display = hasError ? DisplayStyle.Flex : DisplayStyle.None;
            staleErrorLabel.style.display = DisplayStyle.None;

            var hasNotice = !string.IsNullOrEmpty(state.NoticeMessage);
            // One notice label serves the screen; a null or empty notice hides it.
            _codeSentLabel.text = state.NoticeMessage ?? string.Empty;
            _codeSentLabel.style.display = hasNotice ? DisplayStyle.Flex : DisplayStyle.None;

            // Runs last so the button states use the _isBusy value just set.
            Validate();
        }

        private static void RegisterFieldFocus(TextField field, VisualElement wrapper)
        {
            // If the template lacks the field or its wrapper, the focus styling is skipped instead
            // of failing.
            if (field == null || wrapper == null)
            {
                return;
            }

            field.RegisterCallback<FocusInEvent>(_ => wrapper.AddToClassList("search--active"));
            field.RegisterCallback<FocusOutEvent>(_ => wrapper.RemoveFromClassList("search--active"));
        }

        private void SubmitOnEnter(TextField field, Func<bool> isValid, Action submit)
        {
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Uses the same busy flag and validity test as the button's enabled state, so
                // Enter cannot submit anything a click could not.
                if ((evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                    && !_isBusy
                    && isValid())
                {
                    // The handler is registered with TrickleDown, and StopPropagation keeps the
                    // handled Enter press from reaching handlers further along its path.
                    evt.StopPropagation();
                    submit();
                }
            }, TrickleDown.TrickleDown);
        }

        private static void ShowPressed(Button button, VisualElement frame, bool pressed)
        {
            button.EnableInClassList("primary-button--active", pressed);
            // The frame is optional; if it is missing, only the button gets the pressed style.
            frame?.EnableInClassList("primary-button-frame--active", pressed);
        }

        private void ClearResetForm()
        {
            _codeField.SetValueWithoutNotify(string.Empty);
            _newPasswordField.SetValueWithoutNotify(string.Empty);
            _confirmPasswordField.SetValueWithoutNotify(string.Empty);
        }

        private void OnCodeChanged(ChangeEvent<string> evt)
        {
            // The reformatted text is written back without notify so this handler does not run
            // again, and the caret moves to the end of the new text.
            var formatted = PasswordResetCode.FormatTyped(evt.newValue);
            if (formatted != evt.newValue)
            {
                _codeField.SetValueWithoutNotify(formatted);
                _codeField.SelectRange(formatted.Length, formatted.Length);
            }

            Validate();
        }

        private void Validate()
        {
            var passedChecks = PasswordRules.PassedChecks(_newPasswordField.value ?? string.Empty);
            for (var i = 0; i < _strengthBars.Length; i++)
            {
                // Bar i fills when i is below the number of passed checks. With 3 passed, bars 0,
                // 1 and 2 fill and bars 3 and 4 stay empty.
                _strengthBars[i]?.EnableInClassList("password-strength-bar--filled", i < passedChecks);
            }

            // Marked valid only when the password is acceptable and the confirmation matches it
            // exactly.
            _passwordRulesText?.EnableInClassList("password-rules-text--valid", IsPasswordValid());

            _sendCodeButton.SetEnabled(!_isBusy && IsRequestValid());
            _resetButton.SetEnabled(!_isBusy && IsResetValid());
        }

        private bool IsRequestValid()
        {
            // Whitespace alone does not count; no email format check is made here.
            return (_emailField.value ?? string.Empty).Trim().Length > 0;
        }

        private bool IsPasswordValid()
        {
            var password = _newPasswordField.value ?? string.Empty;
            return PasswordRules.IsAcceptable(password)
                && password == (_confirmPasswordField.value ?? string.Empty);
        }

        private bool IsResetValid()
        {
            // The code passes when Normalize returns a non-null value, and the password must also
            // pass.
            return PasswordResetCode.Normalize(_codeField.value) != null && IsPasswordValid();
        }

        private void OnSendCodeClicked()
        {
            // The pressed look is set before the event is raised; the raw field value is sent, and
            // the presenter trims it only after a successful request.
            ShowPressed(_sendCodeButton, _sendCodeButtonFrame, true);
            SendCodeClicked?.Invoke(_emailField.value);
        }

        private void OnResetClicked()
        {
            // The raw field values are sent; the code is not normalized here.
            ShowPressed(_resetButton, _resetButtonFrame, true);
            ResetClicked?.Invoke(
                _codeField.value,
                _newPasswordField.value,
                _confirmPasswordField.value);
        }
    }
}
