/*
 * Builds a popup for naming a campaign save and reports the outcome through two events instead of
 * saving or closing itself. The constructor assembles the scrim, card, title row, name field,
 * status line and Save button, wires focus styling and the Enter and Escape keys, and defers
 * focusing the field. Save, by button or Enter, trims the typed name and raises Confirmed only
 * when something remains, while the close button and Escape raise Cancelled. A subscriber whose
 * save fails can call ShowError, and the next accepted save clears that message.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // The popup that asks for a campaign name before saving; a name can be prefilled.
    public sealed class CampaignSaveModal : VisualElement
    {
        private readonly TextField _nameField;
        private readonly Label _status;

        /// <summary>
        /// Raised with the trimmed, non-empty name; the modal stays in place, so the subscriber
        /// decides whether to remove it.
        /// </summary>
        public event Action<string> Confirmed;
        public event Action Cancelled;

        public CampaignSaveModal(string campaignName, string subtitle, string initialName = null)
        {
            AddToClassList("popup-scrim");
            // Makes the scrim itself a pointer target over its whole area, so clicks outside the
            // card land on it rather than on elements behind it.
            pickingMode = PickingMode.Position;

            var card = new VisualElement { name = "campaign-save-modal" };
            card.AddToClassList("popup-card");
            card.AddToClassList("popup-card--full");
            card.AddToClassList("save-modal__card");
            card.AddToClassList("campaign-save-modal__card");
            card.AddToClassList("popup-card--campaign");
            Add(card);
            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            var fill = new VisualElement { name = "campaign-save-fill" };
            fill.AddToClassList("popup-card-fill");
            // Decorative layers ignore the pointer so they never swallow clicks meant for the
            // title, field or buttons.
            fill.pickingMode = PickingMode.Ignore;
            card.Add(fill);

            var frame = new VisualElement { name = "campaign-save-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            card.Add(frame);

            var titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            card.Add(titleRow);

            var title = new Label(campaignName ?? string.Empty) { name = "campaign-save-title" };
            title.AddToClassList("popup-title");
            titleRow.Add(title);

            // The close button and Escape both raise Cancelled without looking at the typed name.
            var close = new Button(() => Cancelled?.Invoke()) { text = "x", name = "campaign-save-close-btn" };
            close.AddToClassList("popup-close");
            titleRow.Add(close);

            var description = new Label(subtitle ?? string.Empty) { name = "campaign-save-subtitle" };
            description.AddToClassList("campaign-save-modal__subtitle");
            card.Add(description);

            var nameRow = new VisualElement { name = "campaign-save-name-row" };
            nameRow.AddToClassList("save-modal__name-row");
            card.Add(nameRow);

            var nameLabel = new Label("Name") { name = "campaign-save-name-label" };
            nameLabel.AddToClassList("popup-field-label");
            nameLabel.AddToClassList("save-modal__name-label");
            nameRow.Add(nameLabel);

            var nameBox = new VisualElement { name = "campaign-save-name-search" };
            nameBox.AddToClassList("search");
            nameBox.AddToClassList("save-modal__search");

            var glow = new VisualElement { name = "campaign-save-name-glow" };
            glow.AddToClassList("search-glow");
            nameBox.Add(glow);

            _nameField = new TextField { name = "campaign-save-name-field" };
            _nameField.AddToClassList("save-modal__name-field");
            // Sets the prefill without raising a change event, so nothing treats it as user input.
            _nameField.SetValueWithoutNotify(initialName ?? string.Empty);
            nameBox.Add(_nameField);

            // The frame around the name field highlights while the field holds keyboard focus.
            _nameField.RegisterCallback<FocusInEvent>(_ => nameBox.AddToClassList("search--active"));
            _nameField.RegisterCallback<FocusOutEvent>(_ => nameBox.RemoveFromClassList("search--active"));
            nameRow.Add(nameBox);

            _status = new Label { name = "campaign-save-status" };
            _status.AddToClassList("popup-status");
            card.Add(_status);

            var row = new VisualElement();
            row.AddToClassList("popup-row");
            row.AddToClassList("save-modal__save-row");
            row.Add(PopupButton.Build("Save", "campaign-save-confirm-btn", OnSaveClicked, false));
            card.Add(row);

            // The name field takes focus once the popup is shown, so the player can type right away.
            schedule.Execute(() => _nameField.Focus());

            // Registered on the modal root, so key presses from the focused text field bubble up
            // here; StopPropagation keeps handled Enter and Escape from reaching ancestors.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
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
            var name = (_nameField.value ?? string.Empty).Trim();
            // A blank or whitespace-only name is ignored silently: no status text appears and
            // Confirmed is not raised. For example, "  Camp 1 " is sent as "Camp 1", while "   "
            // does nothing.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Clears an earlier error first, so a message from a previous failed attempt does not
            // linger.
            ClearStatus();
            Confirmed?.Invoke(name);
        }

        public void ShowError(string message)
        {
            // A null or empty message falls back to a generic text, so the status line is never
            // shown blank.
            _status.text = string.IsNullOrEmpty(message) ? "Couldn't save. Try again." : message;
            _status.style.display = DisplayStyle.Flex;
        }

        private void ClearStatus()
        {
            _status.text = string.Empty;
            _status.style.display = DisplayStyle.None;
        }
    }
}
