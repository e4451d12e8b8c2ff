/*
 * Builds the login form from a UXML template, translates its text, and turns clicks and the Enter
 * key into events that carry the typed email and password. A presenter subscribes to those events
 * and drives the form back through Render, passing a fresh LoginViewState each time; each call
 * sets every visible part from that state alone rather than merging with the previous one. While
 * busy, the login button is disabled, which also blocks submission by Enter. All element lookups
 * happen once in the constructor; only the wrappers and the button frame are treated as optional.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Login
{
    /// <summary>
    /// Render model for <see cref="LoginView"/>. Carries no callbacks — those are events
    /// on the view.
    /// </summary>
    public sealed class LoginViewState
    {
        /// <summary>
        /// Drives both the login button's enabled state and its active styling in Render.
        /// </summary>
        public bool   IsBusy        { get; init; }
        public string ErrorMessage  { get; init; }
        public string NoticeMessage { get; init; }
    }

    /// <summary>
    /// MonoBehaviour-free view over the Login UXML. Exposes events instead of referencing
    /// navigation so the presenter stays unit-testable without UI infrastructure.
    /// </summary>
    public sealed class LoginView : VisualElement, IDisposable
    {
        private readonly TextField _emailField;
        private readonly TextField _passwordField;
        private readonly Label     _noticeLabel;
        private readonly Label     _errorLabel;
        private readonly Button    _loginButton;
        private readonly Button    _forgotPasswordButton;
        private readonly VisualElement _emailWrapper;
        private readonly VisualElement _passwordWrapper;
        private readonly VisualElement _loginButtonFrame;

        public event Action<string, string> LoginSubmitted;

        /// <summary>
        /// The email currently in the form, if any. May be empty or invalid; that is the
        /// presenter's problem, not the view's.
        /// </summary>
        public event Action<string> ForgotPasswordClicked;

        public event Action CreateAccountClicked;

        private readonly List<IDisposable> _bindings = new();

        public LoginView(VisualTreeAsset template, LanguageStore languageStore)
        {
            // The template is cloned into this element itself, so the view is the root that
            // callers add to a panel.
            template.CloneTree(this);
            UxmlText.Translate(this, languageStore);
            style.flexGrow = 1f;

            _emailField = this.Q<TextField>("email-field");
            _passwordField = this.Q<TextField>("password-field");
            _noticeLabel = this.Q<Label>("notice-label");
            _errorLabel = this.Q<Label>("error-label");
            _loginButton = this.Q<Button>("login-button");
            _forgotPasswordButton = this.Q<Button>("forgot-password-button");
            _emailWrapper = this.Q<VisualElement>("email-wrapper");
            _passwordWrapper = this.Q<VisualElement>("password-wrapper");
            _loginButtonFrame = this.Q<VisualElement>("login-button-frame");

            // Both labels start hidden so an empty form shows no message until the first Render.
            _noticeLabel.style.display = DisplayStyle.None;
            _errorLabel.style.display = DisplayStyle.None;

            _loginButton.clicked += OnLoginClicked;
            _forgotPasswordButton.clicked += () => ForgotPasswordClicked?.Invoke(_emailField.value);
            this.Q<Button>("create-account-button").clicked += () => CreateAccountClicked?.Invoke();

            // The footer links: website, Discord, presale FAQ.
            this.Q<Button>("login-icon-web").clicked += () =>
                Application.OpenURL("https://www.game-site.example/");
            this.Q<Button>("login-icon-discord").clicked += () =>
                Application.OpenURL("https://discord.com/invite/INVITE_CODE");
            this.Q<Button>("login-icon-support").clicked += () =>
                Application.OpenURL("https://www.game-site.example/presale-faq");

            // The wrappers may be absent from the template; the null-conditional calls let focus
            // styling simply do nothing then.
            _emailField.RegisterCallback<FocusInEvent>(_ => _emailWrapper?.AddToClassList("search--active"));
            _emailField.RegisterCallback<FocusOutEvent>(_ => _emailWrapper?.RemoveFromClassList("search--active"));
            _passwordField.RegisterCallback<FocusInEvent>(_ => _passwordWrapper?.AddToClassList("search--active"));
            _passwordField.RegisterCallback<FocusOutEvent>(_ => _passwordWrapper?.RemoveFromClassList("search--active"));
            // Registered in the trickle-down phase, so this handler sees Enter before the text
            // field handles the key itself.
            _passwordField.RegisterCallback<KeyDownEvent>(
                evt =>
                {
                    if (evt.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
                    {
                        evt.StopPropagation();
                        // Render disables the button while busy, so Enter during a pending sign-in
                        // is swallowed instead of submitting twice.
                        if (_loginButton.enabledSelf)
                            OnLoginClicked();
                    }
                }, TrickleDown.TrickleDown);
        }

        public void Render(LoginViewState state)
        {
            _loginButton.SetEnabled(!state.IsBusy);
            // EnableInClassList both adds and removes the active classes, so a render with IsBusy
            // false clears what OnLoginClicked added.
            _loginButton.EnableInClassList("primary-button--active", state.IsBusy);
            _loginButtonFrame?.EnableInClassList("primary-button-frame--active", state.IsBusy);

            // A message is shown only when non-empty: for example, an empty NoticeMessage leaves
            // the label blank and hidden, and null becomes an empty string.
            var hasNotice = !string.IsNullOrEmpty(state.NoticeMessage);
            _noticeLabel.text = state.NoticeMessage ?? string.Empty;
            _noticeLabel.style.display = hasNotice ? DisplayStyle.Flex : DisplayStyle.None;

            var hasError = !string.IsNullOrEmpty(state.ErrorMessage);
            _errorLabel.text = state.ErrorMessage ?? string.Empty;
            _errorLabel.style.display = hasError ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// The email of the account that just finished resetting its password, so the
        /// player signs in with a form that already names it.
        /// </summary>
        public void PrefillEmail(string email)
        {
            // Setting the value without notify raises no change event, and a null email leaves the
            // field empty.
            _emailField.SetValueWithoutNotify(email ?? string.Empty);
        }

        private void OnLoginClicked()
        {
            // The active styling appears immediately, before the presenter's busy render arrives.
            _loginButton.AddToClassList("primary-button--active");
            _loginButtonFrame?.AddToClassList("primary-button-frame--active");
            LoginSubmitted?.Invoke(_emailField.value, _passwordField.value);
        }

        public void Dispose()
        {
            // Disposes each held binding, then clears the list so a second call disposes nothing
            // again.
            foreach (var binding in _bindings)
            {
                binding.Dispose();
            }

            _bindings.Clear();
        }
    }
}
