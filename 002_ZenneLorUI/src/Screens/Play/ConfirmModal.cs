/*
 * Builds a full-screen confirmation overlay with a message, a hidden status line and a bottom row
 * of cancel, optional dismiss and confirm buttons. Each button and its matching key only raises
 * one of the three events, so the subscriber decides what happens next, including closing the
 * modal. ShowError can then report a failure inside the card while it stays open.
 */
using VelvoVo.ZenneLor.UI.Components;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    // Confirm modal — cancel / confirm button pair, Enter confirms, Escape cancels (or dismisses).
    // `campaignStyle` uses the campaign card background.
    public sealed class ConfirmModal : VisualElement
    {
        /// <summary>
        /// Created empty in the constructor; only ShowError gives it text and makes it visible.
        /// </summary>
        private readonly Label _status;

        public event System.Action Confirmed;
        public event System.Action Cancelled;
        public event System.Action Dismissed;

        public ConfirmModal(string message, string confirmLabel, string cancelLabel, bool campaignStyle = false, string dismissLabel = null)
        {
            AddToClassList("popup-scrim");
            // The scrim catches pointer input across its whole area, so clicks behind the card
            // land on the overlay.
            pickingMode = PickingMode.Position;

            var modal = new VisualElement { name = "confirm-modal" };
            modal.AddToClassList("popup-card");
            modal.AddToClassList("popup-card--full");
            modal.AddToClassList(campaignStyle ? "popup-card--campaign" : "popup-card--confirm");
            Add(modal);
            modal.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            var fill = new VisualElement { name = "confirm-fill" };
            fill.AddToClassList("popup-card-fill");
            // Decorative layers ignore picking so they never intercept clicks meant for the
            // buttons.
            fill.pickingMode = PickingMode.Ignore;
            modal.Add(fill);

            var frame = new VisualElement { name = "confirm-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            modal.Add(frame);

            var label = new Label(message) { name = "confirm-message" };
            label.AddToClassList("popup-message");
            modal.Add(label);

            _status = new Label { name = "confirm-status" };
            _status.AddToClassList("popup-status");
            modal.Add(_status);

            var row = new VisualElement();
            row.AddToClassList("popup-row");
            row.AddToClassList("popup-row--between");
            row.AddToClassList("popup-row--bottom");
            modal.Add(row);
            // Buttons are added cancel first and confirm last, so an optional dismiss button lands
            // between them.
            row.Add(PopupButton.Build(cancelLabel, "confirm-cancel-btn", () => Cancelled?.Invoke(), darker: true));
            if (dismissLabel != null)
            {
                var dismiss = PopupButton.Build(dismissLabel, "confirm-dismiss-btn", () => Dismissed?.Invoke(), darker: true);
                dismiss.AddToClassList("popup-action-btn--middle");
                row.Add(dismiss);
            }
            row.Add(PopupButton.Build(confirmLabel, "confirm-ok-btn", () => Confirmed?.Invoke()));

            // Escape raises Dismissed when a dismiss button exists and Cancelled otherwise.
            // Handled keys stop propagating so parent elements do not also react to them.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == UnityEngine.KeyCode.Return || evt.keyCode == UnityEngine.KeyCode.KeypadEnter)
                {
                    Confirmed?.Invoke();
                    evt.StopPropagation();
                }
                else if (evt.keyCode == UnityEngine.KeyCode.Escape)
                {
                    if (dismissLabel != null)
                    {
                        Dismissed?.Invoke();
                    }
                    else
                    {
                        Cancelled?.Invoke();
                    }
                    evt.StopPropagation();
                }
            });
        }

        /// <summary>
        /// Raises no event, so the modal stays open to retry or cancel.
        /// </summary>
        public void ShowError(string message)
        {
            _status.text = message;
            _status.style.display = DisplayStyle.Flex;
        }
    }
}
