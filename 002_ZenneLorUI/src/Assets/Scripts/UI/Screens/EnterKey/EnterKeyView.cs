/*
 * Builds the product-key entry screen from a UXML template and turns user input into
 * ActivateClicked and SignOutClicked events. Activation and sign-out themselves are left to
 * whoever subscribes. Render pushes a state snapshot in and stores its busy flag, and CanActivate
 * combines that flag with the current field text. OnProductKeyChanged reformats the text as the
 * user types and re-runs the same check, so the activate button follows both the key and the busy
 * state. Enter in the field and a click on the button both end in OnActivateClicked.
 */
using System;
using VelvoVo.ZenneLor.Core.Auth;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.EnterKey
{
    /// <summary>
    /// Snapshot handed to Render. A null or empty message hides its label, and an empty
    /// AccountEmail falls back to a plain "Signed in." line.
    /// </summary>
    public sealed class EnterKeyViewState
    {
        public bool IsBusy { get; init; }
        public string ErrorMessage { get; init; }
        public string NoticeMessage { get; init; }
        public string AccountEmail { get; init; }
    }

    public sealed class EnterKeyView : VisualElement
    {
        readonly TextField _productKeyField;
        readonly VisualElement _activateButtonFrame;
        readonly Label _noticeLabel;
        readonly Label _errorLabel;
        readonly Label _accountLabel;
        readonly Button _activateButton;
        readonly Button _signOutButton;

        /// <summary>
        /// Holds the IsBusy value from the last Render. It is false until the first Render, so
        /// typing alone can enable the button before any state arrives.
        /// </summary>
        bool _isBusy;

        public event Action<string> ActivateClicked;
        public event Action SignOutClicked;

        public EnterKeyView(VisualTreeAsset template)
        {
            template.CloneTree(this);
            style.flexGrow = 1;

            // Q returns null for a missing name. The field, labels and buttons are used below
            // without null checks, so the template must contain them; only the button frame and
            // the key wrapper are reached through ?. and may be absent.
            _productKeyField = this.Q<TextField>("product-key-field");
            _activateButtonFrame = this.Q<VisualElement>("activate-button-frame");
            _noticeLabel = this.Q<Label>("notice-label");
            _errorLabel = this.Q<Label>("error-label");
            _accountLabel = this.Q<Label>("account-label");
            _activateButton = this.Q<Button>("activate-button");
            _signOutButton = this.Q<Button>("sign-out-button");

            // Messages start hidden; show/hide via display.
            _noticeLabel.style.display = DisplayStyle.None;
            _errorLabel.style.display = DisplayStyle.None;
            // Stays disabled until the field holds text that ProductKey.Normalize accepts;
            // OnProductKeyChanged and Render re-enable it.
            _activateButton.SetEnabled(false);

            _productKeyField.RegisterValueChangedCallback(OnProductKeyChanged);

            var productKeyWrapper = this.Q<VisualElement>("product-key-wrapper");
            // Toggles the wrapper's highlight class with focus; the null-conditional lets the
            // template leave the wrapper out.
            _productKeyField.RegisterCallback<FocusInEvent>(_ => productKeyWrapper?.AddToClassList("search--active"));
            _productKeyField.RegisterCallback<FocusOutEvent>(_ => productKeyWrapper?.RemoveFromClassList("search--active"));

            // Registered for the trickle-down phase, ahead of bubble-phase handlers. When
            // CanActivate is false the key passes through untouched.
            _productKeyField.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Numpad Enter/NumpadEnter count too, the same as on the sign-in screen.
                if ((evt.keyCode == KeyCode.Return || (int)evt.keyCode == 271) && CanActivate())
                {
                    evt.StopPropagation();
                    OnActivateClicked();
                }
            }, TrickleDown.TrickleDown);

            _activateButton.clicked += OnActivateClicked;
            _signOutButton.clicked += () => SignOutClicked?.Invoke();

            this.Q<Button>("login-icon-web").clicked += () => Application.OpenURL("https://www.arcade-site.example/");
            this.Q<Button>("login-icon-discord").clicked += () => Application.OpenURL("https://discord.com/invite/example-invite");
            this.Q<Button>("login-icon-support").clicked += () => Application.OpenURL("https://www.arcade-site.example/presale-faq");
        }

        public void Render(EnterKeyViewState state)
        {
            _isBusy = state.IsBusy;
            // Recomputed from the new busy flag and the current text. A busy state disables
            // activation even for a valid key, and clearing busy re-enables it only if the key
            // still normalizes.
            _activateButton.SetEnabled(CanActivate());
            _signOutButton.SetEnabled(!state.IsBusy);
            // EnableInClassList removes the pressed-look classes added in OnActivateClicked once a
            // non-busy state arrives.
            _activateButton.EnableInClassList("primary-button--active", state.IsBusy);
            _activateButtonFrame?.EnableInClassList("primary-button-frame--active", state.IsBusy);

            ShowMessage(_noticeLabel, state.NoticeMessage);
            ShowMessage(_errorLabel, state.ErrorMessage);
            _accountLabel.text = string.IsNullOrEmpty(state.AccountEmail)
                ? "Signed in."
                : $"Signed in as {state.AccountEmail}.";
        }

        static void ShowMessage(Label label, string message)
        {
            label.text = message ?? string.Empty;
            // A null message becomes empty text, and both null and empty hide the label.
            label.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        void OnProductKeyChanged(ChangeEvent<string> evt)
        {
            // Keep the XXXX-XXXX display form as the user types, the same shape the backend prints.
            var formatted = ProductKey.FormatTyped(evt.newValue);
            // Rewrites only when formatting changed something. SetValueWithoutNotify avoids
            // re-entering this callback, and the caret moves to the end because the rewritten text
            // can differ in length from what was typed.
            if (formatted != evt.newValue)
            {
                _productKeyField.SetValueWithoutNotify(formatted);
                _productKeyField.SelectRange(formatted.Length, formatted.Length);
            }

            // Runs on every change, whether or not the text was rewritten.
            _activateButton.SetEnabled(CanActivate());
        }

        bool CanActivate()
        {
            return !_isBusy && ProductKey.Normalize(_productKeyField.value) != null;
        }

        void OnActivateClicked()
        {
            // Applies the pressed look at once, before the owner renders a busy state. The event
            // carries the formatted field text, not the normalized key.
            _activateButton.AddToClassList("primary-button--active");
            _activateButtonFrame?.AddToClassList("primary-button-frame--active");
            ActivateClicked?.Invoke(_productKeyField.value);
        }
    }
}
