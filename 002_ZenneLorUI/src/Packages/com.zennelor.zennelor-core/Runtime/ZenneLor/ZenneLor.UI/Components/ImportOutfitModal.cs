/*
 * A modal that asks the user to pick an outfit file and raises BrowseRequested or Cancelled. The
 * owner does the file picking and importing, and reports back through SetBusy and ShowError.
 * supportsDrop changes only the drop-zone wording; the zone responds to clicks like a button.
 * While busy, the buttons and the zone are disabled, the zone shows importing text, and Escape no
 * longer cancels.
 */
using System;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    public sealed class ImportOutfitModal : VisualElement
    {
        private readonly Label _dropHeadline;
        private readonly Label _dropHint;
        private readonly Label _status;
        private readonly Button _browseBtn;
        private readonly Button _cancelBtn;
        private readonly Button _closeBtn;
        private readonly VisualElement _dropZone;
        private readonly string _idleHeadline;
        private readonly string _idleHint;
        private bool _busy;

        public event Action Cancelled;
        public event Action BrowseRequested;

        public ImportOutfitModal(bool supportsDrop)
        {
            AddToClassList("popup-scrim");
            pickingMode = PickingMode.Position;

            var modal = new VisualElement { name = "import-outfit-modal" };
            modal.AddToClassList("popup-card");
            modal.AddToClassList("popup-card--full");
            modal.AddToClassList("import-modal__card");
            Add(modal);

            modal.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            var fill = new VisualElement { name = "import-outfit-fill" };
            fill.AddToClassList("popup-card-fill");
            fill.pickingMode = PickingMode.Ignore;
            modal.Add(fill);

            var frame = new VisualElement { name = "import-outfit-frame" };
            frame.AddToClassList("popup-frame");
            frame.AddToClassList("popup-frame--full");
            frame.pickingMode = PickingMode.Ignore;
            modal.Add(frame);

            var titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            modal.Add(titleRow);

            var title = new Label("Import Outfit") { name = "import-outfit-title" };
            title.AddToClassList("popup-title");
            titleRow.Add(title);

            // The close button and Cancel both raise Cancelled.
            _closeBtn = new Button(() => Cancelled?.Invoke()) { text = "x", name = "import-outfit-close-btn" };
            _closeBtn.AddToClassList("popup-close");
            titleRow.Add(_closeBtn);

            // The idle wording is kept in fields so SetBusy(false) can put it back after the busy
            // text.
            _idleHeadline = supportsDrop ? "Drag & drop an outfit file here" : "Choose an outfit file";
            _idleHint = supportsDrop
                ? "or click to browse — exported .faesoutfit.zip files"
                : "click to browse — exported .faesoutfit.zip files";

            // The drop zone is a Button and checks _busy itself, on top of being disabled while
            // busy.
            _dropZone = new Button(() =>
            {
                if (!_busy) BrowseRequested?.Invoke();
            })
            { name = "import-outfit-drop-zone" };
            _dropZone.AddToClassList("import-drop-zone");
            modal.Add(_dropZone);

            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("import-drop-zone__icon");
            _dropZone.Add(icon);

            _dropHeadline = new Label(_idleHeadline) { pickingMode = PickingMode.Ignore };
            _dropHeadline.AddToClassList("import-drop-zone__headline");
            _dropZone.Add(_dropHeadline);

            _dropHint = new Label(_idleHint) { pickingMode = PickingMode.Ignore };
            _dropHint.AddToClassList("import-drop-zone__hint");
            _dropZone.Add(_dropHint);

            _status = new Label { name = "import-outfit-status" };
            _status.AddToClassList("popup-status");
            _status.AddToClassList("import-modal__status");
            modal.Add(_status);

            var btnRow = new VisualElement();
            btnRow.AddToClassList("popup-row");
            btnRow.AddToClassList("popup-row--between");
            btnRow.AddToClassList("popup-row--bottom");
            modal.Add(btnRow);

            _cancelBtn = PopupButton.Build("Cancel", "import-cancel-btn",
                () => Cancelled?.Invoke(), useNegative: true);
            // Unlike the drop zone, Browse relies only on being disabled while busy.
            _browseBtn = PopupButton.Build("Browse", "import-browse-btn",
                () => BrowseRequested?.Invoke());
            btnRow.Add(_cancelBtn);
            btnRow.Add(_browseBtn);

            // Registered for the bubble phase, so it handles Escape from any focused element
            // inside the modal. Propagation stops even while busy, so Escape does not reach
            // ancestors.
            RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode != UnityEngine.KeyCode.Escape) return;
                if (!_busy) Cancelled?.Invoke();
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);
        }

        public void SetBusy(bool busy)
        {
            _busy = busy;
            _browseBtn.SetEnabled(!busy);
            _cancelBtn.SetEnabled(!busy);
            _closeBtn.SetEnabled(!busy);
            _dropZone.SetEnabled(!busy);
            _dropZone.EnableInClassList("import-drop-zone--busy", busy);
            _dropHeadline.text = busy ? "Importing…" : _idleHeadline;
            _dropHint.text = busy ? "loading the outfit into the builder" : _idleHint;
            // Entering busy clears the error. Leaving busy leaves the status hidden until
            // ShowError is called again.
            if (busy) ClearError();
        }

        public void ShowError(string message)
        {
            // The label shows whatever the message is, even empty; only ClearError hides it.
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
