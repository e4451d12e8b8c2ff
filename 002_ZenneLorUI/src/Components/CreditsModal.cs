/*
 * Builds a full-screen modal that shows the credits and licence text in a vertical scroll box. The
 * title's "x" button, the bottom Close button and the Escape key each raise Closed, and the modal
 * does not remove itself. A status label with the missing-text message is shown only when the
 * content element reports no text.
 */
using System;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    public sealed class CreditsModal : VisualElement
    {
        /// <summary>
        /// Wrapped with Localizable.Text here and translated through the language store only when
        /// the status label is created.
        /// </summary>
        public static readonly string MissingMessage = Localizable.Text("The credits couldn't be loaded. Please reinstall ZenneLor.");

        public event Action Closed;

        public CreditsModal(LanguageStore languageStore, string text)
        {
            AddToClassList("popup-scrim");
            AddToClassList("popup-scrim--eula");
            pickingMode = PickingMode.Position;
            // Focusable so the modal can take focus and receive the KeyDownEvent used for Escape.
            focusable = true;

            var popup = new VisualElement { name = "credits-modal" };
            popup.AddToClassList("popup-card");
            popup.AddToClassList("popup-card--full");
            Add(popup);

            var fill = new VisualElement { name = "credits-fill" };
            fill.AddToClassList("popup-card-fill");
            fill.pickingMode = PickingMode.Ignore;
            popup.Add(fill);

            var frame = new VisualElement { name = "credits-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            popup.Add(frame);

            var titleRow = new VisualElement { name = "credits-title-row" };
            titleRow.AddToClassList("popup-title-row");
            popup.Add(titleRow);

            var title = new Label(languageStore.Translate("Credits & Licences")) { name = "credits-title" };
            title.AddToClassList("popup-title");
            titleRow.Add(title);

            var closeButton = new Button(() => Closed?.Invoke())
            {
                text = "x",
                name = "credits-close-btn"
            };
            closeButton.AddToClassList("popup-close");
            titleRow.Add(closeButton);

            var scrollBox = new ScrollView(ScrollViewMode.Vertical) { name = "credits-scroll-box" };
            scrollBox.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scrollBox.AddToClassList("eula-scroll-box");
            scrollBox.AddToClassList("credits-scroll-box");
            popup.Add(scrollBox);

            var content = new LegalTextElement(text) { name = "credits-scroll-content" };
            content.AddToClassList("eula-scroll-content");
            scrollBox.Add(content);

            var status = new Label(languageStore.Translate(MissingMessage)) { name = "credits-status" };
            status.AddToClassList("popup-status");
            // Visibility is decided once at construction from the content element's HasText.
            status.style.display = content.HasText ? DisplayStyle.None : DisplayStyle.Flex;
            popup.Add(status);

            var buttonRow = new VisualElement { name = "credits-button-row" };
            buttonRow.AddToClassList("popup-row");
            buttonRow.AddToClassList("credits-button-row");
            popup.Add(buttonRow);

            buttonRow.Add(PopupButton.Build(
                languageStore.Translate("Close"),
                "credits-ok-btn",
                () => Closed?.Invoke(),
                false));

            RegisterCallback<KeyDownEvent>(evt =>
            {
                // Other keys pass through untouched. Escape raises Closed and stops propagation so
                // ancestors do not also react to it.
                if (evt.keyCode != UnityEngine.KeyCode.Escape) return;
                Closed?.Invoke();
                evt.StopPropagation();
            });

            // Take focus once attached so the Escape key reaches the popup.
            RegisterCallback<AttachToPanelEvent>(_ =>
                schedule.Execute(() => Focus()));
        }
    }
}
