/*
 * Builds a full-screen consent modal that shows legal notice text, a day/month/year date-of-birth
 * entry and a consent checkbox. It raises Confirmed with the parsed date once the user confirms.
 * Every date edit and checkbox toggle runs RefreshState, which first sets the status line and then
 * calls RefreshButtons. Confirm is enabled only while the notice text loaded, the modal is not
 * busy, the date is valid and the notice is accepted. The host drives the rest through SetBusy
 * while it handles a confirmation and through ShowError to report a failure.
 */
using System;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// The biometric consent popup: the notice text, a date-of-birth entry and the consent checkbox.
    /// </summary>
    public sealed class BiometricConsentModal : VisualElement
    {
        /// <summary>
        /// Lower bound for the year; the year box holds at most four characters, so accepted years
        /// run from 1900 to 9999.
        /// </summary>
        private const int EarliestBirthYear = 1900;
        private readonly TextField _dayField;
        private readonly TextField _monthField;
        private readonly TextField _yearField;
        private readonly LanguageStore _languageStore;
        /// <summary>
        /// Read once from the content element at construction; while false, Confirm stays disabled
        /// and the missing-text message keeps winning over any date message.
        /// </summary>
        private readonly bool _hasText;
        private readonly Label _status;
        private readonly Button _confirmButton;
        private readonly Button _exitButton;
        /// <summary>
        /// Mirrors the checkbox and is updated only through its callback, which then re-runs
        /// RefreshState.
        /// </summary>
        private bool _acceptedNotice;
        /// <summary>
        /// Set only by SetBusy; while true both Confirm and Exit are disabled.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// The date comes from new DateTime(year, month, day), so its time is midnight and its Kind
        /// is Unspecified.
        /// </summary>
        public event Action<DateTime> Confirmed;

        public event Action ExitClicked;

        public BiometricConsentModal(LanguageStore languageStore, string text, string exitLabel = null)
        {
            _languageStore = languageStore;
            AddToClassList("popup-scrim");
            AddToClassList("popup-scrim--eula");
            // Position picking makes the scrim itself receive pointer events rather than letting
            // them fall through to what lies beneath it.
            pickingMode = PickingMode.Position;

            var popup = new VisualElement { name = "biometric-modal" };
            popup.AddToClassList("popup-card");
            popup.AddToClassList("popup-card--full");
            Add(popup);

            var fill = new VisualElement { name = "biometric-fill" };
            fill.AddToClassList("popup-card-fill");
            // Fill and frame are decorative layers; ignoring picking keeps them from swallowing
            // clicks meant for the controls.
            fill.pickingMode = PickingMode.Ignore;
            popup.Add(fill);

            var frame = new VisualElement { name = "biometric-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            popup.Add(frame);

            var titleRow = new VisualElement { name = "biometric-title-row" };
            titleRow.AddToClassList("popup-title-row");
            popup.Add(titleRow);

            var title = new Label(languageStore.Translate("Biometric Data Consent")) { name = "biometric-title" };
            title.AddToClassList("popup-title");
            titleRow.Add(title);

            var scrollBox = new ScrollView(ScrollViewMode.Vertical) { name = "biometric-scroll-box" };
            scrollBox.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scrollBox.AddToClassList("eula-scroll-box");
            scrollBox.AddToClassList("biometric-scroll-box");
            popup.Add(scrollBox);

            var content = new LegalTextElement(text) { name = "biometric-scroll-content" };
            content.AddToClassList("eula-scroll-content");
            scrollBox.Add(content);
            _hasText = content.HasText;

            // ─── Notice consent + age confirmation ─────────────────────
            var ageRow = new VisualElement { name = "biometric-consent-row" };
            ageRow.AddToClassList("biometric-consent-row");
            popup.Add(ageRow);

            var dobGroup = new VisualElement { name = "biometric-dob" };
            ageRow.Add(dobGroup);

            var dobLabel = new Label(languageStore.Translate("Date of birth")) { name = "biometric-dob-label" };
            dobLabel.AddToClassList("popup-field-label");
            dobGroup.Add(dobLabel);

            var dateFields = new VisualElement { name = "biometric-dob-fields" };
            dateFields.AddToClassList("biometric-dob-fields");
            dobGroup.Add(dateFields);
            _dayField = BuildDateField(dateFields, "biometric-dob-day", languageStore.Translate("DD"), 2);
            _monthField = BuildDateField(dateFields, "biometric-dob-month", languageStore.Translate("MM"), 2);
            _yearField = BuildDateField(dateFields, "biometric-dob-year", languageStore.Translate("YYYY"), 4, "biometric-dob-box--year");

            var checkboxes = new VisualElement { name = "biometric-checkboxes" };
            checkboxes.AddToClassList("eula-checkboxes");
            ageRow.Add(checkboxes);

            checkboxes.Add(EulaModal.BuildCheckboxRow(
                languageStore.Translate(
                    "I have read the ZenneLor Biometric Notice. I consent to the Application processing tracking data on my computer as the notice describes. If I allow my child, or a minor in my care aged 14 or older, to use my copy, I give this consent on their behalf as their parent or legal guardian"),
                "biometric-notice-checkbox",
                accepted =>
                {
                    _acceptedNotice = accepted;
                    RefreshState();
                }));

            _status = new Label { name = "biometric-status" };
            _status.AddToClassList("popup-status");
            popup.Add(_status);

            popup.Add(EulaModal.BuildConfirmRow("biometric", languageStore.Translate("Confirm"), OnConfirmClicked, exitLabel, () => ExitClicked?.Invoke(), out _confirmButton, out _exitButton));
            // Starts disabled because the date fields start empty, so TryGetDateOfBirth would fail
            // anyway.
            _confirmButton.SetEnabled(false);

            // Shows the missing-text message straight away, before any edit has triggered
            // RefreshState.
            if (!_hasText)
            {
                ShowStatus(languageStore.Translate(LegalTextElement.MissingMessage));
            }

            // Deferred through the element's scheduler so focus is requested after construction
            // finishes, not while the modal is still being built.
            schedule.Execute(() => _dayField.Focus());
        }

        public void ShowError(string message)
        {
            ShowStatus(message);
        }

        public void SetBusy(bool isBusy)
        {
            _isBusy = isBusy;
            // Entering busy hides any earlier error or validation message; leaving busy does not
            // recompute it, so it reappears only on the next field or checkbox change.
            if (isBusy) ShowStatus(null);
            RefreshButtons();
        }

        /// <summary>
        /// Wraps a TextField in a styled box with a glow layer and a placeholder label. The box
        /// toggles "search--active" on focus, and every value change re-runs RefreshState.
        /// </summary>
        private TextField BuildDateField(
            VisualElement container,
            string fieldName,
            string placeholder,
            int maxLength,
            string boxModifier = null)
        {
            var box = new VisualElement { name = fieldName + "-box" };
            box.AddToClassList("search");
            box.AddToClassList("biometric-dob-box");
            if (boxModifier != null) box.AddToClassList(boxModifier);
            container.Add(box);

            var glow = new VisualElement { name = fieldName + "-glow", pickingMode = PickingMode.Ignore };
            glow.AddToClassList("search-glow");
            box.Add(glow);

            var field = new TextField { name = fieldName, maxLength = maxLength };
            field.AddToClassList("biometric-dob-field");
            box.Add(field);

            var placeholderLabel = new Label(placeholder) { pickingMode = PickingMode.Ignore };
            placeholderLabel.AddToClassList("biometric-dob-placeholder");
            box.Add(placeholderLabel);

            field.RegisterCallback<FocusInEvent>(_ => box.AddToClassList("search--active"));
            field.RegisterCallback<FocusOutEvent>(_ => box.RemoveFromClassList("search--active"));
            field.RegisterValueChangedCallback(_ => RefreshState());
            return field;
        }

        private void RefreshState()
        {
            bool validDateOfBirth = TryGetDateOfBirth(out _);
            // The date counts as complete once day and month are non-empty and the year has
            // exactly four characters. For example, "31"/"02"/"2001" is complete but February 2001
            // has 28 days, so the invalid-date message shows; while the year still reads "200"
            // nothing is shown.
            bool dateOfBirthIsComplete =
                _dayField.value.Length > 0 &&
                _monthField.value.Length > 0 &&
                _yearField.value.Length == 4;

            // The missing-text message takes priority over date feedback.
            if (!_hasText)
            {
                ShowStatus(_languageStore.Translate(LegalTextElement.MissingMessage));
            }
            else if (dateOfBirthIsComplete && !validDateOfBirth)
            {
                ShowStatus(_languageStore.Translate("Enter a valid date of birth."));
            }
            else
            {
                ShowStatus(null);
            }

            RefreshButtons();
        }

        private void RefreshButtons()
        {
            _confirmButton.SetEnabled(
                _hasText && !_isBusy && TryGetDateOfBirth(out _) && _acceptedNotice);
            _exitButton?.SetEnabled(!_isBusy);
        }

        private bool TryGetDateOfBirth(out DateTime dateOfBirth)
        {
            dateOfBirth = default;
            // int.TryParse accepts a sign, so a value such as "-1" parses here and is then
            // rejected by the range checks below.
            if (!int.TryParse(_dayField.value, out int day) ||
                !int.TryParse(_monthField.value, out int month) ||
                !int.TryParse(_yearField.value, out int year))
            {
                return false;
            }

            // Short-circuit order matters: year and month are range-checked before DaysInMonth,
            // which throws for a month outside 1–12. For example, 29/02/2000 passes because 2000
            // is a leap year, while 29/02/1900 fails because DaysInMonth(1900, 2) is 28.
            if (year < EarliestBirthYear || month < 1 || month > 12 ||
                day < 1 || day > DateTime.DaysInMonth(year, month))
            {
                return false;
            }

            dateOfBirth = new DateTime(year, month, day);
            return true;
        }

        private void OnConfirmClicked()
        {
            // Parses again to obtain the value to pass on. Notice acceptance and busy state are
            // not re-checked here; they act only through the Confirm button's enabled state.
            if (!TryGetDateOfBirth(out var dateOfBirth)) return;
            Confirmed?.Invoke(dateOfBirth);
        }

        private void ShowStatus(string message)
        {
            _status.text = message ?? string.Empty;
            // A null or empty message hides the label entirely instead of leaving an empty gap.
            _status.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }
}
