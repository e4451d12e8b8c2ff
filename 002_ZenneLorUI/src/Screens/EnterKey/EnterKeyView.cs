/*
 * Builds the product-key entry screen from a UXML template, reformats the key as it is typed, and
 * raises ActivateClicked or SignOutClicked for a presenter to act on. The presenter passes an
 * EnterKeyViewState snapshot to Render, which stores the busy flag that CanActivate reads. Because
 * of that, the activate button stays disabled while busy even when the key field changes between
 * renders. A key must normalize before Enter or the button can submit it.
 */
using System;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.EnterKey
{
    /// <summary>
    /// Render model for <see cref="EnterKeyView"/>. Carries no callbacks.
    /// </summary>
    public sealed class EnterKeyViewState
    {
        /// <summary>
        /// When true, Render disables both buttons and keeps the active classes on the activate
        /// button and its frame.
        /// </summary>
        public bool   IsBusy        { get; init; }
        /// <summary>
        /// Null or empty hides the error label; any other text shows it.
        /// </summary>
        public string ErrorMessage  { get; init; }
        public string NoticeMessage { get; init; }
        /// <summary>
        /// Null or empty shows the plain "Signed in." line instead of the address.
        /// </summary>
        public string AccountEmail  { get; init; }
    }

    /// <summary>
    /// MonoBehaviour-free view over the EnterKey UXML.
    /// </summary>
    public sealed class EnterKeyView : VisualElement
    {
        private readonly TextField     _productKeyField;
        private readonly VisualElement _activateButtonFrame;
        private readonly Label         _noticeLabel;
        private readonly Label         _errorLabel;
        private readonly Label         _accountLabel;
        private readonly LanguageStore _languageStore;
        private readonly Button        _activateButton;
        private readonly Button        _signOutButton;
        /// <summary>
        /// The busy flag from the last Render, kept so that CanActivate can answer between renders
        /// when only the key text changes.
        /// </summary>
        private bool   _isBusy;

        public event Action<string> ActivateClicked;
        public event Action         SignOutClicked;

        public EnterKeyView(VisualTreeAsset template, LanguageStore languageStore)
        {
            _languageStore = languageStore;
            // The template is cloned into this element before translation, so UxmlText has the
            // cloned text to translate.
            template.CloneTree(this);
            UxmlText.Translate(this, languageStore);
            style.flexGrow = 1f;

            _productKeyField        = this.Q<TextField>("product-key-field");
            _activateButtonFrame    = this.Q<VisualElement>("activate-button-frame");
            _noticeLabel            = this.Q<Label>("notice-label");
            _errorLabel             = this.Q<Label>("error-label");
            _accountLabel           = this.Q<Label>("account-label");
            _activateButton         = this.Q<Button>("activate-button");
            _signOutButton          = this.Q<Button>("sign-out-button");

            // Both message labels stay hidden until Render gives them non-empty text.
            _noticeLabel.style.display = DisplayStyle.None;
            _errorLabel.style.display  = DisplayStyle.None;

            // Starts disabled because the field is empty and cannot yet normalize to a key.
            _activateButton.SetEnabled(false);
            _productKeyField.RegisterValueChangedCallback(OnProductKeyChanged);

            // The wrapper may be absent, so the focus callbacks use null-conditional calls and
            // only lose the highlight in that case.
            var productKeyWrapper = this.Q<VisualElement>("product-key-wrapper");

            _productKeyField.RegisterCallback<FocusInEvent>(_ => productKeyWrapper?.AddToClassList("search--active"));
            _productKeyField.RegisterCallback<FocusOutEvent>(_ => productKeyWrapper?.RemoveFromClassList("search--active"));
            // Registered in the trickle-down phase so this check runs before the field handles the
            // key; once Enter submits, StopPropagation stops the event from travelling further.
            _productKeyField.RegisterCallback<KeyDownEvent>(
                evt =>
                {
                    if (evt.keyCode is KeyCode.Return or KeyCode.KeypadEnter && CanActivate())
                    {
                        evt.StopPropagation();
                        OnActivateClicked();
                    }
                }, TrickleDown.TrickleDown);

            _activateButton.clicked += OnActivateClicked;
            _signOutButton.clicked  += () => SignOutClicked?.Invoke();

            // The footer links: website, Discord, presale FAQ.
            this.Q<Button>("login-icon-web").clicked += () =>
                Application.OpenURL("https://www.game-site.example/");
            this.Q<Button>("login-icon-discord").clicked += () =>
                Application.OpenURL("https://discord.com/invite/INVITE_CODE");
            this.Q<Button>("login-icon-support").clicked += () =>
                Application.OpenURL("https://www.game-site.example/presale-faq");
        }

        public void Render(EnterKeyViewState state)
        {
            // Stored before CanActivate runs on the next line, because CanActivate reads this
            // field.
            _isBusy = state.IsBusy;

            _activateButton.SetEnabled(CanActivate());
            _signOutButton.SetEnabled(!state.IsBusy);
            // Clearing busy removes the active classes that OnActivateClicked added on submit.
            _activateButton.EnableInClassList("primary-button--active", state.IsBusy);
            _activateButtonFrame?.EnableInClassList("primary-button-frame--active", state.IsBusy);

            ShowMessage(_noticeLabel, state.NoticeMessage);
            ShowMessage(_errorLabel, state.ErrorMessage);

            _accountLabel.text = string.IsNullOrEmpty(state.AccountEmail)
                ? _languageStore.Translate("Signed in.")
                : _languageStore.Translate("Signed in as {0}.", state.AccountEmail);
        }

        private static void ShowMessage(Label label, string message)
        {
            // Null becomes empty text, so a hidden label keeps no stale message.
            label.text              = message ?? string.Empty;
            label.style.display     = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// Reformats the key as it is typed or pasted; when the text changes, the caret
        /// moves to the end.
        /// </summary>
        private void OnProductKeyChanged(ChangeEvent<string> evt)
        {
            var formatted = ProductKey.FormatTyped(evt.newValue);

            // The value is written only when formatting actually changed it. SetValueWithoutNotify
            // keeps this callback from firing again, and the caret goes to the end because the
            // length may have changed.
            if (formatted != evt.newValue)
            {
                _productKeyField.SetValueWithoutNotify(formatted);
                _productKeyField.SelectRange(formatted.Length, formatted.Length);
            }

            _activateButton.SetEnabled(CanActivate());
        }

        /// <summary>
        /// Judged on the normalized form, so a half-entered key does not enable the button.
        /// </summary>
        private bool CanActivate()
        {
            // A null from Normalize means the text is not yet a complete key.
            return !_isBusy && ProductKey.Normalize(_productKeyField.value) != null;
        }

        private void OnActivateClicked()
        {
            // The active look is applied at once on submit, before the presenter renders the busy
            // state.
            _activateButton.AddToClassList("primary-button--active");
            _activateButtonFrame?.AddToClassList("primary-button-frame--active");
            ActivateClicked?.Invoke(_productKeyField.value);
        }
    }
}
