/*
 * Builds a two-step account-creation screen from a UXML template: a form step (email, password,
 * password confirmation, product key) and a step for entering an emailed confirmation code. Every
 * field edit runs Validate, which fills the password strength bars and enables or disables the two
 * submit buttons. Clicks and the Enter key raise events that carry the raw field values to whoever
 * owns the view. That owner sends back a CreateAccountViewState through Render, which switches the
 * visible step, shows error and notice text, and stores the busy flag that blocks further submits.
 */
using System;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.CreateAccount
{
    public sealed class CreateAccountView : VisualElement
    {
        private readonly VisualElement _formStep;
        private readonly VisualElement _confirmStep;
        private readonly TextField _emailField;
        private readonly TextField _passwordField;
        private readonly TextField _confirmPasswordField;
        private readonly TextField _productKeyField;
        private readonly VisualElement _createButtonFrame;
        private readonly Label _errorLabel;
        private readonly Label _passwordRulesText;
        private readonly Button _createButton;
        private readonly Button _signInButton;
        private readonly Label _codeSentLabel;
        private readonly TextField _codeField;
        private readonly Label _confirmErrorLabel;
        private readonly Button _confirmButton;
        private readonly VisualElement _confirmButtonFrame;
        private readonly Button _resendCodeButton;
        private readonly Button _changeEmailButton;
        /// <summary>
        /// One bar per password check, filled from the left by the number of checks passed; for
        /// example, 3 passed checks fill bars 0, 1 and 2.
        /// </summary>
        private readonly VisualElement[] _strengthBars = new VisualElement[5];
        /// <summary>
        /// The step last passed to Render, kept so that Render can detect the move from Form to
        /// Confirm.
        /// </summary>
        private CreateAccountStep _step;
        /// <summary>
        /// Copied from the state in Render, then read by Validate and the Enter handler so that
        /// nothing is submitted while a request is pending.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// Passes email, password, password confirmation and product key, in that order, exactly as
        /// typed and not normalized.
        /// </summary>
        public event Action<string, string, string, string> SubmitClicked;
        public event Action<string> ConfirmClicked;
        public event Action ResendCodeClicked;
        public event Action ChangeEmailClicked;
        public event Action SignInClicked;

        public CreateAccountView(VisualTreeAsset template, LanguageStore languageStore)
        {
            // Cloning must come first, because the translation pass and every Q lookup below
            // search the cloned children.
            template.CloneTree(this);
            UxmlText.Translate(this, languageStore);
            style.flexGrow = 1f;

            _formStep = this.Q<VisualElement>("form-step");
            _confirmStep = this.Q<VisualElement>("confirm-step");
            _emailField = this.Q<TextField>("email-field");
            _passwordField = this.Q<TextField>("password-field");
            _confirmPasswordField = this.Q<TextField>("confirm-password-field");
            _productKeyField = this.Q<TextField>("product-key-field");
            _createButtonFrame = this.Q<VisualElement>("create-button-frame");
            _errorLabel = this.Q<Label>("error-label");
            _passwordRulesText = this.Q<Label>("password-rules-text");
            _createButton = this.Q<Button>("create-button");
            _signInButton = this.Q<Button>("sign-in-button");
            _codeSentLabel = this.Q<Label>("code-sent-label");
            _codeField = this.Q<TextField>("code-field");
            _confirmErrorLabel = this.Q<Label>("confirm-error-label");
            _confirmButton = this.Q<Button>("confirm-button");
            _confirmButtonFrame = this.Q<VisualElement>("confirm-button-frame");
            _resendCodeButton = this.Q<Button>("resend-code-button");
            _changeEmailButton = this.Q<Button>("change-email-button");

            for (int i = 0; i < _strengthBars.Length; i++)
            {
                // Element names are one-based, so index 0 finds "strength-bar-1".
                _strengthBars[i] = this.Q<VisualElement>($"strength-bar-{i + 1}");
            }

            // These labels stay hidden until Render supplies a message.
            _errorLabel.style.display = DisplayStyle.None;
            _confirmErrorLabel.style.display = DisplayStyle.None;
            _codeSentLabel.style.display = DisplayStyle.None;

            _emailField.RegisterValueChangedCallback(_ => Validate());
            _passwordField.RegisterValueChangedCallback(_ => Validate());
            _confirmPasswordField.RegisterValueChangedCallback(_ => Validate());
            // The product key and code fields reformat their text as it is typed, then validate.
            _productKeyField.RegisterValueChangedCallback(OnProductKeyChanged);
            _codeField.RegisterValueChangedCallback(OnCodeChanged);

            // A missing wrapper makes RegisterFieldFocus do nothing, so focus highlighting is
            // optional per field.
            RegisterFieldFocus(_emailField, this.Q<VisualElement>("email-wrapper"));
            RegisterFieldFocus(_passwordField, this.Q<VisualElement>("password-wrapper"));
            RegisterFieldFocus(_confirmPasswordField, this.Q<VisualElement>("confirm-password-wrapper"));
            RegisterFieldFocus(_productKeyField, this.Q<VisualElement>("product-key-wrapper"));
            RegisterFieldFocus(_codeField, this.Q<VisualElement>("code-wrapper"));

            _createButton.clicked += OnCreateClicked;
            _confirmButton.clicked += OnConfirmClicked;
            _resendCodeButton.clicked += () => ResendCodeClicked?.Invoke();
            _changeEmailButton.clicked += () => ChangeEmailClicked?.Invoke();
            _signInButton.clicked += () => SignInClicked?.Invoke();

            // Enter in the last field of each step submits only under the same conditions that
            // enable that step's button.
            SubmitOnEnter(_productKeyField, IsFormValid, OnCreateClicked);
            SubmitOnEnter(_codeField, IsCodeValid, OnConfirmClicked);

            // Sets the initial button state; _isBusy is still false here, so the buttons depend
            // only on field validity.
            Validate();
        }

        public void Render(CreateAccountViewState state)
        {
            // Only a change from Form to Confirm clears the code, so re-rendering the Confirm step
            // (for example, after an error) keeps whatever was typed.
            bool entering = state.Step == CreateAccountStep.Confirm && _step == CreateAccountStep.Form;
            if (entering)
            {
                // Clearing without notify skips OnCodeChanged; the Validate call at the end of
                // Render updates the confirm button instead.
                _codeField.SetValueWithoutNotify(string.Empty);
            }

            _step = state.Step;
            _isBusy = state.IsBusy;

            bool confirm = state.Step == CreateAccountStep.Confirm;
            _formStep.style.display = confirm ? DisplayStyle.None : DisplayStyle.Flex;
            _confirmStep.style.display = confirm ? DisplayStyle.Flex : DisplayStyle.None;

            // The pressed look applied on click stays while busy and is cleared only by a render
            // that is no longer busy.
            if (!state.IsBusy)
            {
                ShowPressed(_createButton, _createButtonFrame, false);
                ShowPressed(_confirmButton, _confirmButtonFrame, false);
            }

            _resendCodeButton.SetEnabled(!state.IsBusy);
            _changeEmailButton.SetEnabled(!state.IsBusy);
            _signInButton.SetEnabled(!state.IsBusy);

            // Only the current step's error label is shown, and the other is hidden so an old
            // error does not reappear after a step switch.
            Label activeError = confirm ? _confirmErrorLabel : _errorLabel;
            Label hiddenError = confirm ? _errorLabel : _confirmErrorLabel;
            bool hasError = !string.IsNullOrEmpty(state.ErrorMessage);
            activeError.text = state.ErrorMessage ?? string.Empty;
            activeError.style.display = hasError ? DisplayStyle.Flex : DisplayStyle.None;
            hiddenError.style.display = DisplayStyle.None;

            bool hasNotice = !string.IsNullOrEmpty(state.NoticeMessage);
            _codeSentLabel.text = state.NoticeMessage ?? string.Empty;
            _codeSentLabel.style.display = hasNotice ? DisplayStyle.Flex : DisplayStyle.None;

            // Validation runs again because the new busy flag gates both submit buttons.
            Validate();
        }

        private static void RegisterFieldFocus(TextField field, VisualElement wrapper)
        {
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
                // Registered with TrickleDown so the key is seen before the field handles it, and
                // StopPropagation keeps the Enter press from reaching other handlers once it
                // submits.
                if ((evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) && !_isBusy && isValid())
                {
                    evt.StopPropagation();
                    submit();
                }
            }, TrickleDown.TrickleDown);
        }

        private static void ShowPressed(Button button, VisualElement frame, bool pressed)
        {
            button.EnableInClassList("primary-button--active", pressed);
            frame?.EnableInClassList("primary-button-frame--active", pressed);
        }

        private void OnProductKeyChanged(ChangeEvent<string> evt)
        {
            // When formatting changes the text, it is written back without notify, which avoids
            // re-entering this handler, and the caret is moved to the end.
            string formatted = ProductKey.FormatTyped(evt.newValue);
            if (formatted != evt.newValue)
            {
                _productKeyField.SetValueWithoutNotify(formatted);
                _productKeyField.SelectRange(formatted.Length, formatted.Length);
            }

            Validate();
        }

        private void OnCodeChanged(ChangeEvent<string> evt)
        {
            string formatted = EmailConfirmationCode.FormatTyped(evt.newValue);
            if (formatted != evt.newValue)
            {
                _codeField.SetValueWithoutNotify(formatted);
                _codeField.SelectRange(formatted.Length, formatted.Length);
            }

            Validate();
        }

        private void Validate()
        {
            // A null password counts as empty, so it passes no checks and fills no bars.
            int metRules = PasswordRules.PassedChecks(_passwordField.value ?? string.Empty);
            for (int i = 0; i < _strengthBars.Length; i++)
            {
                _strengthBars[i]?.EnableInClassList("password-strength-bar--filled", i < metRules);
            }

            _passwordRulesText?.EnableInClassList("password-rules-text--valid", IsPasswordValid());
            _createButton.SetEnabled(!_isBusy && IsFormValid());
            _confirmButton.SetEnabled(!_isBusy && IsCodeValid());
        }

        private bool IsPasswordValid()
        {
            string password = _passwordField.value ?? string.Empty;
            string confirmPassword = _confirmPasswordField.value ?? string.Empty;
            // The password must satisfy the rules and match the confirmation exactly; an edit to
            // either field re-runs this through Validate.
            return PasswordRules.IsAcceptable(password) && password == confirmPassword;
        }

        private bool IsFormValid()
        {
            string email = _emailField.value ?? string.Empty;
            // An email made only of whitespace counts as empty; its format is not checked here.
            return email.Trim().Length > 0
                && IsPasswordValid()
                && ProductKey.Normalize(_productKeyField.value) != null;
        }

        private bool IsCodeValid()
        {
            return EmailConfirmationCode.Normalize(_codeField.value) != null;
        }

        private void OnCreateClicked()
        {
            // The button looks pressed until Render receives a state that is not busy.
            ShowPressed(_createButton, _createButtonFrame, true);
            SubmitClicked?.Invoke(_emailField.value, _passwordField.value, _confirmPasswordField.value, _productKeyField.value);
        }

        private void OnConfirmClicked()
        {
            ShowPressed(_confirmButton, _confirmButtonFrame, true);
            ConfirmClicked?.Invoke(_codeField.value);
        }
    }
}
