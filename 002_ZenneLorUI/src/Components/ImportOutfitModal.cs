/*
 * Builds a modal for choosing an exported outfit file. The clickable drop zone and the Browse
 * button raise BrowseRequested; the title "x", Cancel and Escape raise Cancelled. The host calls
 * SetBusy(true) while an import runs: that disables every control, swaps the drop-zone text to a
 * progress message and hides any error. ShowError displays a message until the next SetBusy(true).
 * The supportsDrop flag only changes the idle wording; this class registers no drag-and-drop
 * handlers itself.
 */
using System;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// The panel shown while importing an exported outfit: a popup card with a drop zone
    /// that opens the file browser when clicked.
    /// </summary>
    public sealed class ImportOutfitModal : VisualElement
    {
        private readonly Label _dropHeadline;
        private readonly Label _dropHint;
        private readonly Label _status;
        private readonly Button _browseBtn;
        private readonly Button _cancelBtn;
        private readonly Button _closeBtn;
        private readonly VisualElement _dropZone;
        private readonly LanguageStore _languageStore;
        /// <summary>
        /// Idle texts are translated once and cached so SetBusy(false) can restore them.
        /// </summary>
        private readonly string _idleHeadline;
        private readonly string _idleHint;
        /// <summary>
        /// Besides disabling controls, this flag is checked directly by the drop-zone click and the
        /// Escape handler.
        /// </summary>
        private bool _busy;

        public event Action Cancelled;
        public event Action BrowseRequested;

        public ImportOutfitModal(LanguageStore languageStore, bool supportsDrop)
        {
            _languageStore = languageStore;
            AddToClassList("popup-scrim");
            pickingMode = PickingMode.Position;

            var popup = new VisualElement { name = "import-outfit-modal" };
            popup.AddToClassList("popup-card");
            popup.AddToClassList("popup-card--full");
            popup.AddToClassList("import-modal__card");
            Add(popup);
            popup.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            var fill = new VisualElement { name = "import-outfit-fill" };
            fill.AddToClassList("popup-card-fill");
            fill.pickingMode = PickingMode.Ignore;
            popup.Add(fill);

            var frame = new VisualElement { name = "import-outfit-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            popup.Add(frame);

            var titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            popup.Add(titleRow);

            var title = new Label(languageStore.Translate("Import Outfit")) { name = "import-outfit-title" };
            title.AddToClassList("popup-title");
            titleRow.Add(title);

            _closeBtn = new Button(() => Cancelled?.Invoke()) { text = "x", name = "import-outfit-close-btn" };
            _closeBtn.AddToClassList("popup-close");
            titleRow.Add(_closeBtn);

            _idleHeadline = supportsDrop ? languageStore.Translate("Drag & drop an outfit file here")
                : languageStore.Translate("Choose an outfit file");
            _idleHint = supportsDrop ? languageStore.Translate("or click to browse — exported .faesoutfit.zip files")
                : languageStore.Translate("click to browse — exported .faesoutfit.zip files");

            // The drop zone is a Button, so clicking anywhere on it browses. The _busy check
            // guards the click in addition to the SetEnabled(false) applied by SetBusy.
            _dropZone = new Button(() => { if (!_busy) BrowseRequested?.Invoke(); })
                { name = "import-outfit-drop-zone" };
            _dropZone.AddToClassList("import-drop-zone");
            popup.Add(_dropZone);

            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("import-drop-zone__icon");
            _dropZone.Add(icon);

            _dropHeadline = new Label(_idleHeadline) { pickingMode = PickingMode.Ignore };
            _dropHeadline.AddToClassList("import-drop-zone__headline");
            _dropZone.Add(_dropHeadline);

            _dropHint = new Label(_idleHint) { pickingMode = PickingMode.Ignore };
            _dropHint.AddToClassList("import-drop-zone__hint");
            _dropZone.Add(_dropHint);

            // No text or display style is set here, so the status label's initial visibility comes
            // from stylesheets until ShowError or ClearError sets it.
            _status = new Label { name = "import-outfit-status" };
            _status.AddToClassList("popup-status");
            _status.AddToClassList("import-modal__status");
            popup.Add(_status);

            var buttonRow = new VisualElement();
            buttonRow.AddToClassList("popup-row");
            buttonRow.AddToClassList("popup-row--between");
            buttonRow.AddToClassList("popup-row--bottom");
            popup.Add(buttonRow);

            _cancelBtn = PopupButton.Build(
                languageStore.Translate("Cancel"), "import-cancel-btn", () => Cancelled?.Invoke(), true);
            // Unlike the drop zone, this handler does not check _busy; it relies on SetBusy
            // disabling the button.
            _browseBtn = PopupButton.Build(
                languageStore.Translate("Browse"), "import-browse-btn", () => BrowseRequested?.Invoke(), false);

            buttonRow.Add(_cancelBtn);
            buttonRow.Add(_browseBtn);

            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode != UnityEngine.KeyCode.Escape) return;
                // While busy, Escape is still consumed, but it does not cancel.
                if (!_busy) Cancelled?.Invoke();
                evt.StopPropagation();
            });
        }

        public void SetBusy(bool busy)
        {
            _busy = busy;
            _browseBtn.SetEnabled(!busy);
            _cancelBtn.SetEnabled(!busy);
            _closeBtn.SetEnabled(!busy);
            _dropZone.SetEnabled(!busy);
            // The busy class lets stylesheets restyle the zone while its text shows the import
            // progress.
            _dropZone.EnableInClassList("import-drop-zone--busy", busy);
            _dropHeadline.text = busy ? _languageStore.Translate("Importing…") : _idleHeadline;
            _dropHint.text = busy ? _languageStore.Translate("loading the outfit into the builder") : _idleHint;
            // Errors are cleared only when entering busy; leaving busy keeps the status hidden
            // until ShowError is called again.
            if (busy) ClearError();
        }

        public void ShowError(string message)
        {
            // Leaves the busy state and the control states unchanged; the host toggles those
            // separately through SetBusy.
            _status.text = message;
            _status.style.display = DisplayStyle.Flex;
        }

        private void ClearError()
        {
            _status.text = string.Empty;
            _status.style.display = DisplayStyle.None;
        }
    }
}
