/*
 * Shows a popup that asks for a name, optionally with one checkbox. It reports either the trimmed
 * text through Confirmed or a cancel through Cancelled. The constructor builds the whole card once
 * and schedules focus and selection of the text field. Enter takes the same path as the confirm
 * button, and Escape raises the same event as the cancel button. The popup never closes or
 * validates itself: the listener decides, can call ShowError to show a message under the field,
 * and reads IsChecked for the checkbox state.
 */
using System;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    public sealed class NameCampaignModal : VisualElement
    {
        /// <summary>
        /// Holds the text passed to ShowError.
        /// </summary>
        private readonly Label _status;

        public event Action<string> Confirmed;

        public event Action Cancelled;

        /// <summary>
        /// Set only by BuildCheckboxRow, so it stays false when no checkbox row is built.
        /// </summary>
        public bool IsChecked
        {
            get;
            private set;
        }

        /// <summary>The same modal with its default texts in the current language.</summary>
        public NameCampaignModal(LanguageStore languageStore, string title = null, string confirmLabel = null, string cancelLabel = null,
            string name = "", string placeholder = "", string checkboxLabel = null, bool checkboxOn = true)
            : this(title ?? languageStore.Translate("Name your campaign"), confirmLabel ?? languageStore.Translate("Create"),
                cancelLabel ?? languageStore.Translate("Cancel"), name, placeholder, checkboxLabel, checkboxOn)
        {
        }

        /// <summary>
        /// When checkboxLabel is null or empty, checkboxValue is ignored: no row is built and
        /// IsChecked stays false.
        /// </summary>
        public NameCampaignModal(string message = "Name your campaign", string confirmLabel = "Create", string cancelLabel = "Cancel", string initial = "", string placeholder = "", string checkboxLabel = null, bool checkboxValue = true)
        {
            AddToClassList("popup-scrim");
            // Position picking lets the scrim itself receive pointer events across its whole area.
            pickingMode = PickingMode.Position;
            VisualElement card = new VisualElement
            {
                name = "name-campaign-modal"
            };
            card.AddToClassList("popup-card");
            card.AddToClassList("popup-card--full");
            Add(card);
            // Wide popup-card whose gradient border is set in code rather than in USS.
            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
            VisualElement fill = new VisualElement
            {
                name = "name-campaign-fill"
            };
            fill.AddToClassList("popup-card-fill");
            // The fill and frame are decorative layers and ignore picking, so they take no clicks
            // from the content.
            fill.pickingMode = PickingMode.Ignore;
            card.Add(fill);
            VisualElement frame = new VisualElement
            {
                name = "name-campaign-frame"
            };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            card.Add(frame);
            Label messageLabel = new Label(message)
            {
                name = "name-campaign-message"
            };
            messageLabel.AddToClassList("popup-message");
            card.Add(messageLabel);
            // A .search-styled row the TextField sits inside.
            VisualElement searchBox = new VisualElement
            {
                name = "name-campaign-search"
            };
            searchBox.AddToClassList("search");
            searchBox.AddToClassList("campaign-name-search");
            card.Add(searchBox);
            VisualElement glow = new VisualElement
            {
                name = "name-campaign-glow",
                pickingMode = PickingMode.Ignore
            };
            glow.AddToClassList("search-glow");
            searchBox.Add(glow);
            TextField textField = new TextField
            {
                name = "name-campaign-input"
            };
            textField.AddToClassList("campaign-name-field");
            // Setting the value without notifying raises no change event, so the next lines set
            // the placeholder's starting visibility by hand.
            textField.SetValueWithoutNotify(initial ?? string.Empty);
            searchBox.Add(textField);
            // A label overlay whose visibility follows whether the field is empty.
            Label placeholderLabel = new Label(placeholder ?? string.Empty)
            {
                pickingMode = PickingMode.Ignore
            };
            placeholderLabel.AddToClassList("campaign-name-placeholder");
            // The placeholder shows only while the field is empty, and it is recomputed on every
            // value change.
            placeholderLabel.style.display = ((!string.IsNullOrEmpty(textField.value)) ? DisplayStyle.None : DisplayStyle.Flex);
            searchBox.Add(placeholderLabel);
            textField.RegisterCallback<FocusInEvent>(delegate
            {
                searchBox.AddToClassList("search--active");
            });
            textField.RegisterCallback<FocusOutEvent>(delegate
            {
                searchBox.RemoveFromClassList("search--active");
            });
            textField.RegisterValueChangedCallback(delegate (ChangeEvent<string> evt)
            {
                placeholderLabel.style.display = ((!string.IsNullOrEmpty(evt.newValue)) ? DisplayStyle.None : DisplayStyle.Flex);
            });
            if (!string.IsNullOrEmpty(checkboxLabel))
            {
                // The checkbox row, when present, sits between the field and the status line.
                card.Add(BuildCheckboxRow(checkboxLabel, checkboxValue));
            }
            _status = new Label
            {
                name = "name-campaign-status"
            };
            _status.AddToClassList("popup-status");
            card.Add(_status);
            VisualElement buttonRow = new VisualElement();
            buttonRow.AddToClassList("popup-row");
            buttonRow.AddToClassList("popup-row--between");
            buttonRow.AddToClassList("popup-row--bottom");
            card.Add(buttonRow);
            buttonRow.Add(PopupButton.Build(cancelLabel, "name-campaign-cancel-btn", delegate
            {
                this.Cancelled?.Invoke();
            }, darker: true));
            buttonRow.Add(PopupButton.Build(confirmLabel, "name-campaign-ok-btn", delegate
            {
                Confirm(textField);
            }));
            // Focus and select-all are scheduled rather than run immediately, so they happen after
            // construction once the modal is in a panel.
            schedule.Execute(delegate ()
            {
                textField.Focus();
                textField.SelectAll();
            });
            RegisterCallback<KeyDownEvent>(delegate (KeyDownEvent evt)
            {
                // Key events bubble from the text field up to this element, so pressing Enter
                // while typing confirms.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    Confirm(textField);
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    this.Cancelled?.Invoke();
                    evt.StopPropagation();
                }
            });
        }

        public void ShowError(string message)
        {
            // Sets the text and makes the status line visible.
            _status.text = message;
            _status.style.display = DisplayStyle.Flex;
        }

        private void Confirm(TextField input)
        {
            // Whitespace-only input arrives as an empty string; rejecting it, for example with
            // ShowError, is up to the listener.
            Confirmed?.Invoke((input.value ?? string.Empty).Trim());
        }

        private VisualElement BuildCheckboxRow(string label, bool initiallyChecked)
        {
            // Building the row also sets the starting state of IsChecked.
            IsChecked = initiallyChecked;
            VisualElement row = new VisualElement
            {
                name = "name-campaign-option"
            };
            row.AddToClassList("eula-checkbox-row");
            row.AddToClassList("campaign-name-option");
            VisualElement box = new VisualElement
            {
                name = "name-campaign-option-box"
            };
            box.AddToClassList("eula-checkbox");
            box.EnableInClassList("eula-checkbox--checked", IsChecked);
            row.Add(box);
            // The mark is always in the tree; the only change on toggle is the checked class on
            // the box.
            Label mark = new Label("✓")
            {
                pickingMode = PickingMode.Ignore
            };
            mark.AddToClassList("eula-checkbox-mark");
            box.Add(mark);
            Label text = new Label(label)
            {
                pickingMode = PickingMode.Ignore
            };
            text.AddToClassList("eula-checkbox-label");
            row.Add(text);
            row.RegisterCallback<ClickEvent>(delegate
            {
                // A click anywhere on the row, label included, flips the state and the box's
                // checked class together.
                IsChecked = !IsChecked;
                box.EnableInClassList("eula-checkbox--checked", IsChecked);
            });
            return row;
        }
    }
}
