using System;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// The EULA modal over the scrim: the scrollable agreement text, a sentence tick box,
/// an optional darker Exit button beside a disabled Confirm button, and a status line
/// for errors. The text is passed in by the caller (see LegalTextElement). Confirm stays
/// shut until the agreement has been ticked and the text is present.
/// </summary>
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

    public EulaModal(LanguageStore languageStore, string text, string exitLabel = null)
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

        var title = new Label(languageStore.Translate("End User License Agreement")) { name = "eula-title" };
        title.AddToClassList("popup-title");
        titleRow.Add(title);

        var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "eula-scroll-box" };
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.AddToClassList("eula-scroll-box");
        modal.Add(scroll);

        var legalText = new LegalTextElement(text) { name = "eula-scroll-content" };
        legalText.AddToClassList("eula-scroll-content");
        scroll.Add(legalText);
        _hasText = legalText.HasText;

        // Tick box before the confirm row.
        var checkboxes = new VisualElement { name = "eula-checkboxes" };
        checkboxes.AddToClassList("eula-checkboxes");
        modal.Add(checkboxes);

        checkboxes.Add(BuildCheckboxRow(
            languageStore.Translate("I have read and accepted the EULA"),
            "eula-eula-checkbox",
            accepted =>
            {
                _acceptedEula = accepted;
                RefreshConfirmState();
            }));

        _status = new Label { name = "eula-status" };
        _status.AddToClassList("popup-status");
        modal.Add(_status);

        modal.Add(BuildConfirmRow(
            "eula",
            languageStore.Translate("Confirm"),
            () => Confirmed?.Invoke(),
            exitLabel,
            () => ExitClicked?.Invoke(),
            out _confirmButton,
            out _exitButton));
        _confirmButton.SetEnabled(false);

        if (!_hasText) ShowError(languageStore.Translate(LegalTextElement.MissingMessage));
    }

    /// <summary>A message to show above the buttons, or null to clear it.</summary>
    public void ShowError(string message)
    {
        _status.text = message ?? string.Empty;
        _status.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>Freezes the buttons while an answer is pending, clearing any error shown.</summary>
    public void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        if (isBusy) ShowError(null);
        RefreshConfirmState();
    }

    private void RefreshConfirmState()
    {
        _confirmButton.SetEnabled(_hasText && !_isBusy && _acceptedEula);
        _exitButton?.SetEnabled(!_isBusy);
    }

    /// <summary>The bottom row: confirm, plus — when the caller passes a label — a darker Exit.</summary>
    internal static VisualElement BuildConfirmRow(
        string namePrefix,
        string confirmLabel,
        Action onConfirm,
        string exitLabel,
        Action onExit,
        out Button confirmButton,
        out Button exitButton)
    {
        var row = new VisualElement { name = namePrefix + "-confirm-row" };
        row.AddToClassList("popup-row");
        row.AddToClassList("eula-confirm-row");

        exitButton = null;
        if (exitLabel != null)
        {
            row.AddToClassList("eula-confirm-row--with-exit");
            exitButton = PopupButton.Build(exitLabel, namePrefix + "-exit-btn", onExit, darker: true);
            row.Add(exitButton);
        }

        confirmButton = PopupButton.Build(confirmLabel, namePrefix + "-confirm-btn", onConfirm);
        row.Add(confirmButton);
        return row;
    }

    /// <summary>A tick box with its label; a click anywhere on the row toggles it.</summary>
    internal static VisualElement BuildCheckboxRow(string label, string checkboxName, Action<bool> onChanged)
    {
        var row = new VisualElement { name = checkboxName + "-row" };
        row.AddToClassList("eula-checkbox-row");

        var box = new VisualElement { name = checkboxName };
        box.AddToClassList("eula-checkbox");
        row.Add(box);

        var mark = new Label("✓") { pickingMode = PickingMode.Ignore };
        mark.AddToClassList("eula-checkbox-mark");
        box.Add(mark);

        var text = new Label(label) { pickingMode = PickingMode.Ignore };
        text.AddToClassList("eula-checkbox-label");
        row.Add(text);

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
