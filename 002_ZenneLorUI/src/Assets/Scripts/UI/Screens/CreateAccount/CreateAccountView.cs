/*
 * Defines the state the account-creation presenter renders and the UI Toolkit element that shows
 * it. The element clones its template, looks up the email, password, confirm and product-key
 * fields, and revalidates on each change. The password fills up to five strength bars and marks
 * the rules label, and the create button is enabled only when not busy and the email, passwords
 * and product key all pass. The product key is reformatted as it is typed. Clicking create, or
 * pressing Enter in the product-key field under the same conditions, raises SubmitClicked with the
 * four raw field values.
 */
using System;
using VelvoVo.ZenneLor.Core.Auth;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.CreateAccount
{
    public sealed class CreateAccountViewState
    {
        public bool IsBusy { get; init; }
        public string? ErrorMessage { get; init; }
    }

    public sealed class CreateAccountView : VisualElement
    {
        private readonly TextField _emailField;
        private readonly TextField _passwordField;
        private readonly TextField _confirmPasswordField;
        private readonly TextField _productKeyField;
        private readonly VisualElement _createButtonFrame;
        private readonly Label _errorLabel;
        private readonly Label _passwordRulesText;
        private readonly Button _createButton;
        /// <summary>
        /// Bar i is filled when the count of passed password checks is greater than i.
        /// </summary>
        private readonly VisualElement[] _strengthBars = new VisualElement[5];

        /// <summary>
        /// Set by Render and read by validation and the Enter handler, so neither can enable the
        /// button or submit during a request.
        /// </summary>
        private bool _isBusy;

        public event Action<string, string, string, string>? SubmitClicked;
        public event Action? SignInClicked;

        public CreateAccountView(VisualTreeAsset template)
        {
            template.CloneTree(this);
            style.flexGrow = 1;

            _emailField = this.Q<TextField>("email-field");
            _passwordField = this.Q<TextField>("password-field");
            _confirmPasswordField = this.Q<TextField>("confirm-password-field");
            _productKeyField = this.Q<TextField>("product-key-field");
            _createButtonFrame = this.Q<VisualElement>("create-button-frame");
            _errorLabel = this.Q<Label>("error-label");
            _passwordRulesText = this.Q<Label>("password-rules-text");
            _createButton = this.Q<Button>("create-button");
            for (var index = 0; index < _strengthBars.Length; index++)
            {
                _strengthBars[index] = this.Q<VisualElement>($"strength-bar-{index + 1}");
            }

            _errorLabel.style.display = DisplayStyle.None;
            _createButton.SetEnabled(false);

            _emailField.RegisterValueChangedCallback(_ => Validate());
            _passwordField.RegisterValueChangedCallback(_ => Validate());
            _confirmPasswordField.RegisterValueChangedCallback(_ => Validate());
            // The product key goes through its own handler so it can be reformatted before
            // validation.
            _productKeyField.RegisterValueChangedCallback(OnProductKeyChanged);
            RegisterFieldFocus(_emailField, this.Q<VisualElement>("email-wrapper"));
            RegisterFieldFocus(_passwordField, this.Q<VisualElement>("password-wrapper"));
            RegisterFieldFocus(_confirmPasswordField, this.Q<VisualElement>("confirm-password-wrapper"));
            RegisterFieldFocus(_productKeyField, this.Q<VisualElement>("product-key-wrapper"));

            _createButton.clicked += OnCreateClicked;
            this.Q<Button>("sign-in-button").clicked += () => SignInClicked?.Invoke();
            // Trickle-down lets this handler see Enter before the field; busy and validity are
            // checked here because the button's disabled state does not block a keypress.
            _productKeyField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if ((evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) && !_isBusy && IsFormValid())
                {
                    evt.StopPropagation();
                    OnCreateClicked();
                }
            }, TrickleDown.TrickleDown);
        }

        public void Render(CreateAccountViewState state)
        {
            _isBusy = state.IsBusy;
            _createButton.SetEnabled(!state.IsBusy && IsFormValid());
            // The active class marks the busy button; a non-busy render removes it, including the
            // one added on click.
            _createButton.EnableInClassList("primary-button--active", state.IsBusy);
            _createButtonFrame?.EnableInClassList("primary-button-frame--active", state.IsBusy);
            var hasError = !string.IsNullOrEmpty(state.ErrorMessage);
            _errorLabel.text = state.ErrorMessage ?? string.Empty;
            _errorLabel.style.display = hasError ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void RegisterFieldFocus(TextField? field, VisualElement? wrapper)
        {
            if (field == null || wrapper == null)
            {
                return;
            }

            field.RegisterCallback<FocusInEvent>(_ => wrapper.AddToClassList("search--active"));
            field.RegisterCallback<FocusOutEvent>(_ => wrapper.RemoveFromClassList("search--active"));
        }

        /// <summary>
        /// When formatting changes the text, it is written back without raising another change
        /// event, which would re-enter this handler, and the caret is moved to the end so typing
        /// continues after any inserted characters; validation runs in both cases.
        /// </summary>
        private void OnProductKeyChanged(ChangeEvent<string> evt)
        {
            var formatted = ProductKey.FormatTyped(evt.newValue);
            if (formatted != evt.newValue)
            {
                _productKeyField.SetValueWithoutNotify(formatted);
                _productKeyField.SelectRange(formatted.Length, formatted.Length);
            }

            Validate();
        }

        private void Validate()
        {
            // For example, with two passed checks bars 0 and 1 are filled and bars 2 to 4 are
            // cleared.
            var passedChecks = PasswordRules.PassedChecks(_passwordField.value ?? string.Empty);
            for (var index = 0; index < _strengthBars.Length; index++)
            {
                _strengthBars[index]?.EnableInClassList(
                    "password-strength-bar--filled",
                    index < passedChecks);
            }

            _passwordRulesText?.EnableInClassList("password-rules-text--valid", IsPasswordValid());
            _createButton.SetEnabled(!_isBusy && IsFormValid());
        }

        private bool IsPasswordValid()
        {
            var password = _passwordField.value ?? string.Empty;
            var confirmPassword = _confirmPasswordField.value ?? string.Empty;
            // The confirm field must match exactly, with nulls treated as empty.
            return PasswordRules.IsAcceptable(password) && password == confirmPassword;
        }

        private bool IsFormValid()
        {
            // Surrounding whitespace is ignored when checking the email; a null from Normalize
            // marks the product key as not usable.
            var email = (_emailField.value ?? string.Empty).Trim();
            return email.Length > 0
                && IsPasswordValid()
                && ProductKey.Normalize(_productKeyField.value) != null;
        }

        private void OnCreateClicked()
        {
            // Gives pressed feedback before the presenter renders the busy state.
            _createButton.AddToClassList("primary-button--active");
            _createButtonFrame?.AddToClassList("primary-button-frame--active");
            // Raw field values are sent, untrimmed and with the product key as displayed; the
            // presenter passes them to registration unchanged.
            SubmitClicked?.Invoke(
                _emailField.value,
                _passwordField.value,
                _confirmPasswordField.value,
                _productKeyField.value);
        }
    }
}
