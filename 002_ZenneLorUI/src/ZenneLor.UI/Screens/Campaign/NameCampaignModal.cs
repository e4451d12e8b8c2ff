/*
 * A popup that asks for a campaign name, with an optional toggle row and a status line for errors.
 * The confirm button, Return or KeypadEnter raises Confirmed with the trimmed text, and the cancel
 * button or Escape raises Cancelled. The popup doesn't check the name or close itself, so the
 * caller decides whether to remove it or call ShowError. A caller reads IsChecked to get the
 * toggle's state. One scheduler tick after construction, the field takes focus with its text
 * selected.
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
        /// Empty until ShowError sets its text.
        /// </summary>
        private readonly Label _status;

        public event Action<string> Confirmed;

        public event Action Cancelled;

        /// <summary>
        /// Stays false unless a checkbox label was given. Otherwise it starts at checkboxValue and
        /// flips on each click of the row.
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
        /// The default texts here are plain English; the LanguageStore overload supplies translated
        /// ones.
        /// </summary>
        public NameCampaignModal(string message = "Name your campaign", string confirmLabel = "Create", string cancelLabel = "Cancel", string initial = "", string placeholder = "", string checkboxLabel = null, bool checkboxValue = true)
        {
            AddToClassList("popup-scrim");
            pickingMode = PickingMode.Position;
            VisualElement visualElement = new VisualElement
            {
                name = "name-campaign-modal"
            };
            visualElement.AddToClassList("popup-card");
            visualElement.AddToClassList("popup-card--full");
            Add(visualElement);
            // Wide popup-card whose gradient border is set in code rather than in USS.
            visualElement.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());
            VisualElement visualElement2 = new VisualElement
            {
                name = "name-campaign-fill"
            };
            visualElement2.AddToClassList("popup-card-fill");
            visualElement2.pickingMode = PickingMode.Ignore;
            visualElement.Add(visualElement2);
            VisualElement visualElement3 = new VisualElement
            {
                name = "name-campaign-frame"
            };
            visualElement3.AddToClassList("popup-frame");
            visualElement3.AddToClassList("popup-frame--full");
            visualElement3.pickingMode = PickingMode.Ignore;
            visualElement.Add(visualElement3);
            Label label = new Label(message)
            {
                name = "name-campaign-message"
            };
            label.AddToClassList("popup-message");
            visualElement.Add(label);
            // A .search-styled row the TextField sits inside.
            VisualElement visualElement4 = new VisualElement
            {
                name = "name-campaign-search"
            };
            visualElement4.AddToClassList("search");
            visualElement4.AddToClassList("campaign-name-search");
            visualElement.Add(visualElement4);
            VisualElement visualElement5 = new VisualElement
            {
                name = "name-campaign-glow",
                pickingMode = PickingMode.Ignore
            };
            visualElement5.AddToClassList("search-glow");
            visualElement4.Add(visualElement5);
            TextField textField = new TextField
            {
                name = "name-campaign-input"
            };
            textField.AddToClassList("campaign-name-field");
            textField.SetValueWithoutNotify(initial ?? string.Empty);
            visualElement4.Add(textField);
            // A label overlay whose visibility follows whether the field is empty.
            Label label2 = new Label(placeholder ?? string.Empty)
            {
                pickingMode = PickingMode.Ignore
            };
            label2.AddToClassList("campaign-name-placeholder");
            // A non-empty initial name hides the placeholder from the start.
            label2.style.display = ((!string.IsNullOrEmpty(textField.value)) ? DisplayStyle.None : DisplayStyle.Flex);
            visualElement4.Add(label2);
            textField.RegisterCallback<FocusInEvent>(delegate
            {
                visualElement4.AddToClassList("search--active");
            });
            textField.RegisterCallback<FocusOutEvent>(delegate
            {
                visualElement4.RemoveFromClassList("search--active");
            });
            textField.RegisterValueChangedCallback(delegate (ChangeEvent<string> evt)
            {
                // The placeholder reappears whenever the field is cleared.
                label2.style.display = ((!string.IsNullOrEmpty(evt.newValue)) ? DisplayStyle.None : DisplayStyle.Flex);
            });
            // An empty or null label skips the row entirely, leaving IsChecked false.
            if (!string.IsNullOrEmpty(checkboxLabel))
            {
                visualElement.Add(BuildCheckboxRow(checkboxLabel, checkboxValue));
            }
            _status = new Label
            {
                name = "name-campaign-status"
            };
            _status.AddToClassList("popup-status");
            visualElement.Add(_status);
            VisualElement visualElement6 = new VisualElement();
            visualElement6.AddToClassList("popup-row");
            visualElement6.AddToClassList("popup-row--between");
            visualElement6.AddToClassList("popup-row--bottom");
            visualElement.Add(visualElement6);
            visualElement6.Add(PopupButton.Build(cancelLabel, "name-campaign-cancel-btn", delegate
            {
                this.Cancelled?.Invoke();
            }, darker: true));
            visualElement6.Add(PopupButton.Build(confirmLabel, "name-campaign-ok-btn", delegate
            {
                // Uses the same path as Return, so both give the same trimmed text.
                Confirm(textField);
            }));
            // Deferred one tick, since during construction the field isn't in a panel yet and
            // can't take focus.
            schedule.Execute(delegate ()
            {
                textField.Focus();
                textField.SelectAll();
            });
            // Registered on the root, so key presses that reach it from the text field are handled
            // here.
            RegisterCallback<KeyDownEvent>(delegate (KeyDownEvent evt)
            {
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
            _status.text = message;
            // Later calls replace the message in place.
            _status.style.display = DisplayStyle.Flex;
        }

        private void Confirm(TextField input)
        {
            // A null value becomes empty, and "  Ashfall  " is sent as "Ashfall". An empty result
            // is still raised.
            Confirmed?.Invoke((input.value ?? string.Empty).Trim());
        }

        private VisualElement BuildCheckboxRow(string label, bool initiallyChecked)
        {
            // IsChecked starts from the argument here, as this is the only place the row is built.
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
            Label label2 = new Label("✓")
            {
                pickingMode = PickingMode.Ignore
            };
            label2.AddToClassList("eula-checkbox-mark");
            box.Add(label2);
            Label label3 = new Label(label)
            {
                pickingMode = PickingMode.Ignore
            };
            label3.AddToClassList("eula-checkbox-label");
            row.Add(label3);
            // The whole row toggles the box; the mark and label ignore picking so clicks reach the
            // row.
            row.RegisterCallback<ClickEvent>(delegate
            {
                IsChecked = !IsChecked;
                box.EnableInClassList("eula-checkbox--checked", IsChecked);
            });
            return row;
        }
    }
}
