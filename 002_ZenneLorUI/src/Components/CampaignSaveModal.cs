/*
 * Builds a modal that asks for a campaign name and reports the outcome through two events:
 * Confirmed carries the trimmed name, and Cancelled fires from the close button or the Escape key.
 * The constructor assembles a scrim, a card, a title row, a subtitle, a name field, a status label
 * and a save button. The Save button and the Enter keys both go through OnSaveClicked, which
 * ignores blank input. ShowError and ClearStatus share the status label, so callers report a
 * failed save back into the same modal.
 */
using System;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// A modal that asks for a campaign's name before saving it. Confirming
    /// passes on the trimmed name; an empty name is ignored.
    /// </summary>
    public sealed class CampaignSaveModal : VisualElement
    {
        /// <summary>
        /// Prefilled from initialName and read only when a save is attempted.
        /// </summary>
        private readonly TextField _nameField;
        private readonly Label _status;
        /// <summary>
        /// Kept so that ShowError can still translate messages after construction.
        /// </summary>
        private readonly LanguageStore _languageStore;

        public event Action<string> Confirmed;
        /// <summary>
        /// The modal does not remove itself on cancel; handlers of this event decide what happens
        /// next.
        /// </summary>
        public event Action Cancelled;

        public CampaignSaveModal(LanguageStore languageStore, string campaignName, string subtitle, string initialName = null)
        {
            _languageStore = languageStore;

            AddToClassList("popup-scrim");
            // Position picking makes the scrim receive pointer events itself instead of letting
            // them pass through to elements beneath it.
            pickingMode = PickingMode.Position;

            VisualElement card = new VisualElement { name = "campaign-save-modal" };
            card.AddToClassList("popup-card");
            card.AddToClassList("popup-card--full");
            card.AddToClassList("save-modal__card");
            card.AddToClassList("campaign-save-modal__card");
            card.AddToClassList("popup-card--campaign");
            Add(card);

            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            VisualElement fill = new VisualElement { name = "campaign-save-fill" };
            fill.AddToClassList("popup-card-fill");
            // The decorative fill and frame ignore picking, so they never intercept clicks meant
            // for the card's controls.
            fill.pickingMode = PickingMode.Ignore;
            card.Add(fill);

            VisualElement frame = new VisualElement { name = "campaign-save-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            card.Add(frame);

            VisualElement titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            card.Add(titleRow);

            Label title = new Label(campaignName ?? string.Empty) { name = "campaign-save-title" };
            title.AddToClassList("popup-title");
            titleRow.Add(title);

            Button close = new Button(() => Cancelled?.Invoke()) { text = "x", name = "campaign-save-close-btn" };
            close.AddToClassList("popup-close");
            titleRow.Add(close);

            Label subtitleLabel = new Label(subtitle ?? string.Empty) { name = "campaign-save-subtitle" };
            subtitleLabel.AddToClassList("campaign-save-modal__subtitle");
            card.Add(subtitleLabel);

            VisualElement nameRow = new VisualElement { name = "campaign-save-name-row" };
            nameRow.AddToClassList("save-modal__name-row");
            card.Add(nameRow);

            Label nameLabel = new Label(languageStore.Translate("Name")) { name = "campaign-save-name-label" };
            nameLabel.AddToClassList("popup-field-label");
            nameLabel.AddToClassList("save-modal__name-label");
            nameRow.Add(nameLabel);

            VisualElement nameBox = new VisualElement { name = "campaign-save-name-search" };
            nameBox.AddToClassList("search");
            nameBox.AddToClassList("save-modal__search");
            VisualElement nameGlow = new VisualElement { name = "campaign-save-name-glow" };
            nameGlow.AddToClassList("search-glow");
            nameBox.Add(nameGlow);

            _nameField = new TextField { name = "campaign-save-name-field" };
            _nameField.AddToClassList("save-modal__name-field");
            // Setting the value without notification means the prefilled name raises no change
            // event.
            _nameField.SetValueWithoutNotify(initialName ?? string.Empty);
            nameBox.Add(_nameField);

            // The focus style goes on the surrounding box, so the glow tracks the field's focus.
            _nameField.RegisterCallback<FocusInEvent>(_ => nameBox.AddToClassList("search--active"));
            _nameField.RegisterCallback<FocusOutEvent>(_ => nameBox.RemoveFromClassList("search--active"));
            nameRow.Add(nameBox);

            _status = new Label { name = "campaign-save-status" };
            _status.AddToClassList("popup-status");
            card.Add(_status);

            VisualElement saveRow = new VisualElement();
            saveRow.AddToClassList("popup-row");
            saveRow.AddToClassList("save-modal__save-row");
            saveRow.Add(PopupButton.Build(languageStore.Translate("Save"), "campaign-save-confirm-btn", OnSaveClicked));
            card.Add(saveRow);

            // Focus is deferred through the scheduler, so it runs once the modal is in a panel
            // rather than during construction.
            schedule.Execute(() => _nameField.Focus());
            // Registered on the root so that key presses in the text field bubble up here.
            // StopPropagation keeps ancestors from acting on the same key.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    OnSaveClicked();
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    Cancelled?.Invoke();
                    evt.StopPropagation();
                }
            });
        }

        private void OnSaveClicked()
        {
            // Trimming turns "  Tavern  " into "Tavern", and turns "   " into an empty string.
            // Blank input therefore returns silently without raising an event or showing a
            // message.
            string name = (_nameField.value ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // The status is cleared before raising Confirmed, so a handler that calls ShowError
            // synchronously leaves its message visible.
            ClearStatus();
            Confirmed?.Invoke(name);
        }

        /// <summary>
        /// Shows a save failure, or a default message when none is given.
        /// </summary>
        public void ShowError(string message)
        {
            // Both the default text and any given message pass through Translate before display.
            // Setting display to Flex makes the label visible even after ClearStatus has hidden
            // it.
            _status.text = string.IsNullOrEmpty(message) ? _languageStore.Translate("Couldn't save. Try again.") : _languageStore.Translate(message);
            _status.style.display = DisplayStyle.Flex;
        }

        private void ClearStatus()
        {
            _status.text = string.Empty;
            _status.style.display = DisplayStyle.None;
        }
    }
}
