/*
 * Builds a change-password form from a UXML template, translates its text, and looks up its
 * fields, buttons, strength bars and error label by name. Every field edit reruns validation,
 * which fills the strength bars, marks the rules text valid and enables submit only when the form
 * is complete and no request is running. A controller pushes ChangePasswordViewState through
 * Render and listens to SubmitClicked and BackClicked. Submitting, by button or Enter in the
 * confirm field, raises SubmitClicked with username, old and new password.
 */
using System;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.ChangePassword
{
    /// <summary>
    /// Snapshot passed to Render; each property is set once through init.
    /// </summary>
    public sealed class ChangePasswordViewState
    {
        public bool IsBusy { get; init; }
        public string? ErrorMessage { get; init; }
        /// <summary>
        /// When true, the username row is hidden, validation ignores the username and none is sent
        /// on submit.
        /// </summary>
        public bool HideUsernameField { get; init; }
    }

    public sealed partial class ChangePasswordView : VisualElement
    {
        private readonly VisualElement _usernameRow;
        private readonly TextField _usernameField;
        private readonly TextField _oldPasswordField;
        private readonly TextField _newPasswordField;
        private readonly TextField _confirmPasswordField;
        private readonly VisualElement _usernameWrapper;
        private readonly VisualElement _oldPasswordWrapper;
        private readonly VisualElement _newPasswordWrapper;
        private readonly VisualElement _confirmPasswordWrapper;
        private readonly VisualElement _changeButtonFrame;
        private readonly Label _errorLabel;
        private readonly Button _changeButton;
        private readonly Button _backButton;
        private readonly Label _passwordRulesText;
        /// <summary>
        /// Filled from the left by how many password checks pass.
        /// </summary>
        private readonly VisualElement[] _strengthBars = new VisualElement[5];

        /// <summary>
        /// Starts true so the username counts as required until the first Render says otherwise.
        /// </summary>
        private bool _usernameRequired = true;
        /// <summary>
        /// Kept from the last Render so ValidatePasswords does not re-enable the button while a
        /// request runs.
        /// </summary>
        private bool _isBusy;

        public event Action<string, string, string>? SubmitClicked;
        public event Action? BackClicked;

        public ChangePasswordView(VisualTreeAsset template, LanguageStore languageStore)
        {
            // Cloning and translating before the queries lets the lookups below find the
            // template's elements.
            template.CloneTree(this);
            UxmlText.Translate(this, languageStore);
            style.flexGrow = 1;

            _usernameRow = this.Q<VisualElement>("username-row");
            _usernameField = this.Q<TextField>("username-field");
            _oldPasswordField = this.Q<TextField>("old-password-field");
            _newPasswordField = this.Q<TextField>("new-password-field");
            _confirmPasswordField = this.Q<TextField>("confirm-password-field");
            _usernameWrapper = this.Q<VisualElement>("username-wrapper");
            _oldPasswordWrapper = this.Q<VisualElement>("old-password-wrapper");
            _newPasswordWrapper = this.Q<VisualElement>("new-password-wrapper");
            _confirmPasswordWrapper = this.Q<VisualElement>("confirm-password-wrapper");
            _changeButtonFrame = this.Q<VisualElement>("change-button-frame");
            _errorLabel = this.Q<Label>("error-label");
            _changeButton = this.Q<Button>("change-button");
            _backButton = this.Q<Button>("back-button");
            // Bars are named 1 to 5 while the array index runs 0 to 4.
            for (var index = 0; index < _strengthBars.Length; index++)
            {
                _strengthBars[index] = this.Q<VisualElement>($"strength-bar-{index + 1}");
            }
            _passwordRulesText = this.Q<Label>("password-rules-text");

            _errorLabel.style.display = DisplayStyle.None;
            // Starts disabled because empty fields cannot pass IsFormValid.
            _changeButton.SetEnabled(false);

            // Any field change can change validity, so all four rerun the same check.
            _usernameField.RegisterValueChangedCallback(_ => ValidatePasswords());
            _newPasswordField.RegisterValueChangedCallback(_ => ValidatePasswords());
            _confirmPasswordField.RegisterValueChangedCallback(_ => ValidatePasswords());
            _oldPasswordField.RegisterValueChangedCallback(_ => ValidatePasswords());
            RegisterFieldFocus(_usernameField, _usernameWrapper);
            RegisterFieldFocus(_oldPasswordField, _oldPasswordWrapper);
            RegisterFieldFocus(_newPasswordField, _newPasswordWrapper);
            RegisterFieldFocus(_confirmPasswordField, _confirmPasswordWrapper);

            _changeButton.clicked += OnChangeClicked;
            _backButton.clicked += () => BackClicked?.Invoke();

            // Trickle-down runs this before handlers on the field itself; propagation stops only
            // when the form is valid, otherwise the key passes on to normal handling.
            _confirmPasswordField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    if (IsFormValid())
                    {
                        evt.StopPropagation();
                        OnChangeClicked();
                    }
                }
            }, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Null checks let templates without a wrapper or field skip the focus highlight.
        /// </summary>
        private static void RegisterFieldFocus(TextField? field, VisualElement? wrapper)
        {
            if (field == null || wrapper == null)
            {
                return;
            }

            field.RegisterCallback<FocusInEvent>(_ => wrapper.AddToClassList("search--active"));
            field.RegisterCallback<FocusOutEvent>(_ => wrapper.RemoveFromClassList("search--active"));
        }

        public void Render(ChangePasswordViewState state)
        {
            _usernameRequired = !state.HideUsernameField;
            _isBusy = state.IsBusy;
            if (_usernameRow != null)
            {
                _usernameRow.style.display = state.HideUsernameField ? DisplayStyle.None : DisplayStyle.Flex;
            }

            // Re-evaluated from current field values so the button reflects both the new busy
            // state and existing input.
            _changeButton.SetEnabled(!state.IsBusy && IsFormValid());
            // Following IsBusy here clears the active classes OnChangeClicked added once a
            // non-busy state arrives.
            _changeButton.EnableInClassList("primary-button--active", state.IsBusy);
            _changeButtonFrame?.EnableInClassList("primary-button-frame--active", state.IsBusy);

            // A null or empty message hides the label, and its text is reset to empty.
            var hasError = !string.IsNullOrEmpty(state.ErrorMessage);
            _errorLabel.text = state.ErrorMessage ?? string.Empty;
            _errorLabel.style.display = hasError ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void ValidatePasswords()
        {
            // Example: if three checks pass, bars 0, 1 and 2 get the filled class and the last two
            // lose it.
            var passedChecks = PasswordRules.PassedChecks(_newPasswordField.value);
            for (var index = 0; index < _strengthBars.Length; index++)
            {
                _strengthBars[index]?.EnableInClassList("password-strength-bar--filled", index < passedChecks);
            }

            _passwordRulesText?.EnableInClassList("password-rules-text--valid", IsNewPasswordValid());
            _changeButton.SetEnabled(!_isBusy && IsFormValid());
        }

        private bool IsNewPasswordValid()
        {
            var password = _newPasswordField.value ?? string.Empty;
            // Null values count as empty, so the password must pass PasswordRules and match the
            // confirmation exactly.
            return PasswordRules.IsAcceptable(password) && password == (_confirmPasswordField.value ?? string.Empty);
        }

        private bool IsFormValid()
        {
            // The username needs non-whitespace text only when required; the old password only
            // needs to be non-empty.
            return (!_usernameRequired || !string.IsNullOrWhiteSpace(_usernameField.value))
                && !string.IsNullOrEmpty(_oldPasswordField.value)
                && IsNewPasswordValid();
        }

        /// <summary>
        /// Does no validation itself; it is reached through the button, enabled only when valid, or
        /// the Enter handler, which checks IsFormValid first.
        /// </summary>
        private void OnChangeClicked()
        {
            _changeButton.AddToClassList("primary-button--active");
            _changeButtonFrame?.AddToClassList("primary-button-frame--active");
            // When the username row is hidden, null is passed as the username.
            var username = _usernameRequired ? _usernameField.value ?? string.Empty : null;
            SubmitClicked?.Invoke(
                username!,
                _oldPasswordField.value,
                _newPasswordField.value);
        }
    }
}
