/*
 * Builds a login form from a UI template, finds its named elements, and turns user actions into
 * events: a login attempt carries the email and password, a forgot-password request carries the
 * current email, and create-account carries nothing. Outside code drives what the form shows by
 * passing a LoginViewState to Render. A busy state disables the login button and marks it active,
 * and a non-empty notice or error string shows its label. Focusing an input highlights its
 * wrapper, and pressing Enter in the password field submits the form the same way the login button
 * does.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Login
{
    /// <summary>
    /// Snapshot handed to Render; a null or empty message hides its label.
    /// </summary>
    public sealed class LoginViewState
    {
        public bool IsBusy { get; init; }
        public string ErrorMessage { get; init; }
        public string NoticeMessage { get; init; }
    }

    public sealed class LoginView : VisualElement, IDisposable
    {
        readonly TextField _emailField;
        readonly TextField _passwordField;
        readonly Label _noticeLabel;
        readonly Label _errorLabel;
        readonly Button _loginButton;
        readonly Button _forgotPasswordButton;
        readonly VisualElement _emailWrapper;
        readonly VisualElement _passwordWrapper;
        readonly VisualElement _loginButtonFrame;

        public event Action<string, string> LoginSubmitted;
        public event Action<string> ForgotPasswordClicked;
        public event Action CreateAccountClicked;

        readonly List<IDisposable> _bindings = new();

        public LoginView(VisualTreeAsset template)
        {
            // The template must be cloned before the queries below, because Q only searches this
            // element's children. Q gives null for a name the template lacks, and the unguarded
            // uses below would then throw.
            template.CloneTree(this);
            style.flexGrow = 1;

            _emailField = this.Q<TextField>("email-field");
            _passwordField = this.Q<TextField>("password-field");
            _noticeLabel = this.Q<Label>("notice-label");
            _errorLabel = this.Q<Label>("error-label");
            _loginButton = this.Q<Button>("login-button");
            _forgotPasswordButton = this.Q<Button>("forgot-password-button");
            // The wrappers and the frame are only used through ?., so the template may leave them
            // out.
            _emailWrapper = this.Q<VisualElement>("email-wrapper");
            _passwordWrapper = this.Q<VisualElement>("password-wrapper");
            _loginButtonFrame = this.Q<VisualElement>("login-button-frame");

            // Messages start hidden; show/hide via display.
            _noticeLabel.style.display = DisplayStyle.None;
            _errorLabel.style.display = DisplayStyle.None;

            _loginButton.clicked += OnLoginClicked;
            // The handler gets the email as currently typed, so it can be reused when asking for a
            // reset.
            _forgotPasswordButton.clicked += () => ForgotPasswordClicked?.Invoke(_emailField.value);
            this.Q<Button>("create-account-button").clicked += () => CreateAccountClicked?.Invoke();
            // Each icon button opens a fixed external page in the system browser.
            this.Q<Button>("login-icon-web").clicked += () => Application.OpenURL("https://www.arcade-site.example/");
            this.Q<Button>("login-icon-discord").clicked += () => Application.OpenURL("https://discord.com/invite/example-invite");
            this.Q<Button>("login-icon-support").clicked += () => Application.OpenURL("https://www.arcade-site.example/presale-faq");

            // The class stays on the wrapper only while its field has focus.
            _emailField.RegisterCallback<FocusInEvent>(_ => _emailWrapper?.AddToClassList("search--active"));
            _emailField.RegisterCallback<FocusOutEvent>(_ => _emailWrapper?.RemoveFromClassList("search--active"));

            _passwordField.RegisterCallback<FocusInEvent>(_ => _passwordWrapper?.AddToClassList("search--active"));
            _passwordField.RegisterCallback<FocusOutEvent>(_ => _passwordWrapper?.RemoveFromClassList("search--active"));

            // Registered for the trickle-down phase so the field sees the key first.
            // StopPropagation then keeps Enter from travelling further.
            _passwordField.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Enter and numpad Enter submit the form.
                if (evt.keyCode == KeyCode.Return || (int)evt.keyCode == 271)
                {
                    evt.StopPropagation();
                    // enabledSelf is false while Render shows the busy state, so pressing Enter
                    // during a request does not submit a second time.
                    if (_loginButton.enabledSelf)
                        OnLoginClicked();
                }
            }, TrickleDown.TrickleDown);
        }

        public void Render(LoginViewState state)
        {
            // When busy, the button is disabled and the active classes are added. When not busy,
            // they are removed, which also clears the classes OnLoginClicked set.
            _loginButton.SetEnabled(!state.IsBusy);
            _loginButton.EnableInClassList("primary-button--active", state.IsBusy);
            _loginButtonFrame?.EnableInClassList("primary-button-frame--active", state.IsBusy);

            var hasNotice = !string.IsNullOrEmpty(state.NoticeMessage);
            // Using ?? keeps the text non-null. Display follows hasNotice, so an empty string
            // hides the label just as null does.
            _noticeLabel.text = state.NoticeMessage ?? string.Empty;
            _noticeLabel.style.display = hasNotice ? DisplayStyle.Flex : DisplayStyle.None;

            var hasError = !string.IsNullOrEmpty(state.ErrorMessage);
            _errorLabel.text = state.ErrorMessage ?? string.Empty;
            _errorLabel.style.display = hasError ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Fills in the email field without raising the changed callback — used right after a
        /// password reset, when the user's next move is already decided (they just need to sign
        /// back in) and firing callbacks here would be noise.
        /// </summary>
        public void PrefillEmail(string email)
        {
            _emailField.SetValueWithoutNotify(email ?? string.Empty);
        }

        void OnLoginClicked()
        {
            // The button looks active at once, before Render reports busy. It stays clickable
            // until that happens.
            _loginButton.AddToClassList("primary-button--active");
            _loginButtonFrame?.AddToClassList("primary-button-frame--active");
            LoginSubmitted?.Invoke(_emailField.value, _passwordField.value);
        }

        /// <summary>
        /// Disposes each binding and then empties the list, so calling this again disposes nothing
        /// twice.
        /// </summary>
        public void Dispose()
        {
            foreach (var binding in _bindings)
            {
                binding.Dispose();
            }

            _bindings.Clear();
        }
    }
}
