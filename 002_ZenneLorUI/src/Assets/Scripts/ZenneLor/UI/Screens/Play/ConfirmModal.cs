using System;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.UI.Components;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    /// <summary>
    /// An in-window scrim + popup card for confirming an action (delete outfit, delete
    /// location/character). Raises <see cref="Confirmed"/> / <see cref="Cancelled"/> /
    /// <see cref="Dismissed"/>.
    ///
    /// <para><b>Chrome</b> is a <c>scrim → card → fill, frame</c> block built from USS classes;
    /// the card's background image is the feature-bar border gradient. Fill and frame ignore
    /// picking. Escape cancels (or dismisses when a middle button is present); Enter
    /// confirms.</para>
    /// </summary>
    public sealed class ConfirmModal : VisualElement
    {
        public event Action Confirmed;
        public event Action Cancelled;
        /// <summary>
        /// The optional middle "dismiss without acting" button — present only when a
        /// <c>dismissLabel</c> is passed.
        /// </summary>
        public event Action Dismissed;

        /// <param name="campaignStyle">Marks the card <c>popup-card--campaign</c> instead of
        /// <c>popup-card--confirm</c>.</param>
        /// <param name="dismissLabel"> When non-null, adds a third MIDDLE button labelled this
        /// that raises only <see cref="Dismissed"/> — distinct from the primary's
        /// <see cref="Confirmed"/> and the bottom-left <see cref="Cancelled"/>. Omitted,
        /// the row holds the plain cancel/confirm pair.
        /// </param>
        public ConfirmModal(string message, string confirmLabel = "Delete",
                            string cancelLabel = "Cancel", bool campaignStyle = false,
                            string dismissLabel = null)
        {
            AddToClassList("popup-scrim");
            pickingMode = PickingMode.Position;

            var card = new VisualElement { name = "confirm-modal" };
            card.AddToClassList("popup-card");
            card.AddToClassList("popup-card--full");
            card.AddToClassList(campaignStyle ? "popup-card--campaign" : "popup-card--confirm");
            Add(card);
            // The feature-bar border gradient as the card's background image.
            card.style.backgroundImage =
                new StyleBackground(PanelGradient.FeatureBarBorder());

            var inner = new VisualElement { name = "confirm-fill" };
            inner.AddToClassList("popup-card-fill");
            inner.pickingMode = PickingMode.Ignore;
            card.Add(inner);

            var frame = new VisualElement { name = "confirm-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            card.Add(frame);

            var messageLabel = new Label(message) { name = "confirm-message" };
            messageLabel.AddToClassList("popup-message");
            card.Add(messageLabel);

            var row = new VisualElement();
            row.AddToClassList("popup-row");
            row.AddToClassList("popup-row--between");
            // The buttons sit on the card's bottom edge.
            row.AddToClassList("popup-row--bottom");
            card.Add(row);

            row.Add(PopupButton.Build(cancelLabel, "confirm-cancel-btn",
                () => Cancelled?.Invoke(), danger: true));
            if (dismissLabel != null)
            {
                // The middle button gets its own modifier class.
                var dismiss = PopupButton.Build(dismissLabel, "confirm-dismiss-btn",
                    () => Dismissed?.Invoke(), danger: true);
                dismiss.AddToClassList("popup-action-btn--middle");
                row.Add(dismiss);
            }
            row.Add(PopupButton.Build(confirmLabel, "confirm-ok-btn",
                () => Confirmed?.Invoke(), danger: false));

            // Escape cancels; Enter confirms.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == UnityEngine.KeyCode.Return ||
                    evt.keyCode == UnityEngine.KeyCode.KeypadEnter)
                {
                    Confirmed?.Invoke();
                    evt.StopPropagation();
                }
                else if (evt.keyCode == UnityEngine.KeyCode.Escape)
                {
                    // With a middle dismiss wired, Escape dismisses; without one it cancels.
                    if (dismissLabel != null) Dismissed?.Invoke();
                    else Cancelled?.Invoke();
                    evt.StopPropagation();
                }
            });
        }
    }
}
