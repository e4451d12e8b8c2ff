/*
 * A full-screen modal that shows the EULA text and one acceptance checkbox, and raises Confirmed
 * with no payload. Confirm is enabled only while the text loaded, the owner has not set busy, and
 * the box is ticked; the owner drives SetBusy and ShowError during acceptance. It also holds two
 * internal static builders, the confirm and exit button row and the clickable checkbox row, which
 * BiometricConsentModal also uses, so changes to their names, classes or behaviour reach that
 * modal too.
 */
using System;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    public sealed class EulaModal : VisualElement
    {
        private readonly Button _confirmButton;
        private readonly Button _exitButton;
        private readonly Label _status;
        private readonly bool _hasText;
        private bool _acceptedEula;
        private bool _isBusy;

        public event Action Confirmed;
        public event Action ExitClicked;

        public EulaModal(string text, string exitLabel = null)
        {
            AddToClassList("popup-scrim");
            AddToClassList("popup-scrim--eula");
            pickingMode = PickingMode.Position;

            var modal = new VisualElement { name = "eula-modal" };
            modal.AddToClassList("popup-card");
            modal.AddToClassList("popup-card--full");
            Add(modal);

            var fill = new VisualElement { name = "eula-fill" };
            fill.AddToClassList("popup-card-fill");
            fill.pickingMode = PickingMode.Ignore;
            modal.Add(fill);

            var frame = new VisualElement { name = "eula-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            modal.Add(frame);

            var titleRow = new VisualElement { name = "eula-title-row" };
            titleRow.AddToClassList("popup-title-row");
            modal.Add(titleRow);

            var title = new Label("End User License Agreement") { name = "eula-title" };
            title.AddToClassList("popup-title");
            titleRow.Add(title);

            var scrollBox = new ScrollView(ScrollViewMode.Vertical) { name = "eula-scroll-box" };
            scrollBox.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scrollBox.AddToClassList("eula-scroll-box");
            modal.Add(scrollBox);

            var content = new LegalTextElement(text) { name = "eula-scroll-content" };
            content.AddToClassList("eula-scroll-content");
            scrollBox.Add(content);
            // When no block was parsed, Confirm can never be enabled.
            _hasText = content.HasText;

            var checkboxes = new VisualElement { name = "eula-checkboxes" };
            checkboxes.AddToClassList("eula-checkboxes");
            modal.Add(checkboxes);

            checkboxes.Add(BuildCheckboxRow("I have read and accepted the EULA",
                "eula-eula-checkbox", accepted =>
                {
                    // Mirrors the checkbox row's closure state so RefreshConfirmState can read it.
                    _acceptedEula = accepted;
                    RefreshConfirmState();
                }));

            _status = new Label { name = "eula-status" };
            _status.AddToClassList("popup-status");
            modal.Add(_status);

            modal.Add(BuildConfirmRow("eula", () => Confirmed?.Invoke(), exitLabel,
                () => ExitClicked?.Invoke(), out _confirmButton, out _exitButton));
            _confirmButton.SetEnabled(false);

            // Shown at once so the user sees why Confirm stays disabled.
            if (!_hasText)
                ShowError(LegalTextElement.MissingMessage);
        }

        public void ShowError(string message)
        {
            // A null or empty message hides the status label.
            _status.text = message ?? string.Empty;
            _status.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        public void SetBusy(bool isBusy)
        {
            _isBusy = isBusy;
            // Entering busy clears any earlier error. Leaving busy does not, so the caller can
            // show a failure right after.
            if (isBusy) ShowError(null);
            RefreshConfirmState();
        }

        private void RefreshConfirmState()
        {
            _confirmButton.SetEnabled(_hasText && !_isBusy && _acceptedEula);
            // The exit button can be null when no exit label was given.
            _exitButton?.SetEnabled(!_isBusy);
        }

        /// <summary>
        /// Element names come from the prefix; for "eula" they are "eula-confirm-row",
        /// "eula-exit-btn" and "eula-confirm-btn". An exit button is built, and placed before
        /// Confirm, only when exitLabel is not null; otherwise exitButton comes back null.
        /// </summary>
        internal static VisualElement BuildConfirmRow(string namePrefix, Action onConfirm, string exitLabel,
            Action onExit, out Button confirmButton, out Button exitButton)
        {
            var confirmRow = new VisualElement { name = namePrefix + "-confirm-row" };
            confirmRow.AddToClassList("popup-row");
            confirmRow.AddToClassList("eula-confirm-row");

            exitButton = null;
            if (exitLabel != null)
            {
                confirmRow.AddToClassList("eula-confirm-row--with-exit");
                exitButton = PopupButton.Build(exitLabel, namePrefix + "-exit-btn", onExit, useNegative: true);
                confirmRow.Add(exitButton);
            }

            confirmButton = PopupButton.Build("Confirm", namePrefix + "-confirm-btn", onConfirm);
            confirmRow.Add(confirmButton);
            return confirmRow;
        }

        /// <summary>
        /// A custom checkbox: a click anywhere on the row flips the state, toggles the checked
        /// class on the box and reports the new value.
        /// </summary>
        internal static VisualElement BuildCheckboxRow(string label, string checkboxName,
            Action<bool> onChanged)
        {
            var row = new VisualElement { name = checkboxName + "-row" };
            row.AddToClassList("eula-checkbox-row");

            var box = new VisualElement { name = checkboxName };
            box.AddToClassList("eula-checkbox");
            row.Add(box);

            var mark = new Label("✓") { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("eula-checkbox-mark");
            box.Add(mark);

            // The mark and the text ignore picking, so a click on them lands on the box or the
            // row, and the row handler still fires.
            var text = new Label(label) { pickingMode = PickingMode.Ignore };
            text.AddToClassList("eula-checkbox-label");
            row.Add(text);

            // Starts unchecked and can only change by clicking, so the owner learns the state
            // through onChanged alone.
            var isChecked = false;
            row.RegisterCallback<ClickEvent>(_ =>
            {
                isChecked = !isChecked;
                box.EnableInClassList("eula-checkbox--checked", isChecked);
                onChanged(isChecked);
            });

            return row;
        }
    }
}
