/*
 * Shows a modal where the user writes a note and edits a set of workflow tag ids, then reports
 * both together as one NoteSubmission. The owner builds it and calls SetWorkflowTags or
 * SetTagsUnavailable. It listens for Submitted and Cancelled, and after a submit it answers with
 * ShowError, which unlocks the controls, or ShowSuccess, which keeps them locked. Tag state lives
 * in two sets: `_selected` is edited by the chips and the menu, and `_original` is the snapshot
 * that TagsChanged compares against. The chips and the menu are rebuilt from `_selected` each time
 * it changes.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.UI.Components;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    // One submit from the Add-note modal. `Note` is null when the note box is
    // empty (tag-only save); `FlagIds` is the full selected set; `FlagsChanged`
    // says whether it differs from what the item already had.
    public sealed class NoteSubmission
    {
        public string Note { get; init; }
        /// <summary>
        /// Copied from the selection at submit time, so its order follows HashSet enumeration and
        /// not the order the tags were picked.
        /// </summary>
        public IReadOnlyList<int> FlagIds { get; init; }
        public bool FlagsChanged { get; init; }
    }

    // The "Add note" modal from the Scene Builder print menu: a note append
    // plus a workflow-tag editor, both saved on one submit. Built in
    // C#/UI Toolkit as a popup-scrim child of the Scene Builder screen.
    //
    // No API calls and no model here — the owning screen fills the
    // workflow-tag catalog (SetWorkflowTags), handles Submitted, and reports
    // back via SetBusy / ShowError / ShowSuccess. Dismissal raises Cancelled.
    public sealed class AddNoteModal : VisualElement
    {
        private readonly TextField _noteField;
        private readonly Label _status;
        private readonly Button _confirmBtn;
        private readonly Button _cancelBtn;
        private readonly Button _closeBtn;
        private readonly VisualElement _tagsChips;
        private readonly Button _addTagBtn;
        private readonly ScrollView _tagMenu;
        private readonly Label _tagsStatus;

        /// <summary>
        /// Starts empty so BuildTagMenu and RenderTags can iterate before any catalog arrives.
        /// SetWorkflowTags replaces it wholesale and turns null into empty.
        /// </summary>
        private IReadOnlyList<WorkflowFlagDto> _catalog = Array.Empty<WorkflowFlagDto>();
        private readonly HashSet<int> _selected = new HashSet<int>();
        /// <summary>
        /// Compared with `_selected` through SetEquals, so order and duplicate ids never count as a
        /// change.
        /// </summary>
        private readonly HashSet<int> _original = new HashSet<int>();
        /// <summary>
        /// Set true only by SetWorkflowTags. While false, "+ Add tag" stays disabled even when not
        /// busy, and TagsChanged reports false, so a submit never carries a tag change.
        /// </summary>
        private bool _tagsLoaded;

        /// <summary>
        /// Raised only by a valid Save, with the modal already locked. The owner must follow up
        /// with ShowError or ShowSuccess or the controls stay disabled.
        /// </summary>
        public event Action<NoteSubmission> Submitted;
        /// <summary>
        /// Raised by the x button, Cancel and Escape. The modal does not remove itself, so the
        /// owner does that.
        /// </summary>
        public event Action Cancelled;

        public AddNoteModal(string itemName)
        {
            AddToClassList("popup-scrim");           // absolute full-screen cover + centered child (PopupStyles)
            pickingMode = PickingMode.Position;   // covers the screen, so it must catch pointers

            var card = new VisualElement { name = "add-note-modal" };
            card.AddToClassList("popup-card");       // shared glass-card scaffold (PopupStyles)
            card.AddToClassList("add-note__card");
            Add(card);
            card.style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            var fill = new VisualElement { name = "add-note-fill" };
            fill.AddToClassList("popup-card-fill");
            // Fill and frame are decorative layers with picking turned off so they never take
            // pointer events meant for the controls.
            fill.pickingMode = PickingMode.Ignore;
            card.Add(fill);
            var frame = new VisualElement { name = "add-note-frame" };
            frame.AddToClassList("popup-frame");
            frame.pickingMode = PickingMode.Ignore;
            card.Add(frame);

            // ── Title row: title + ✕ ──
            var titleRow = new VisualElement();
            titleRow.AddToClassList("popup-title-row");
            card.Add(titleRow);
            // For example, itemName "Lamp" gives "Notes & Tags — Lamp"; a null or empty name gives
            // just "Notes & Tags".
            var title = new Label(string.IsNullOrEmpty(itemName) ? "Notes & Tags" : "Notes & Tags — " + itemName) { name = "add-note-title" };
            title.AddToClassList("popup-title");
            titleRow.Add(title);
            _closeBtn = new Button(() => Cancelled?.Invoke()) { name = "add-note-close-btn", text = "x" };
            _closeBtn.AddToClassList("popup-close");
            titleRow.Add(_closeBtn);

            var intro = new Label("Notes append (dated); workflow tags replace. Both save to the registry.") { name = "add-note-hint" };
            intro.AddToClassList("popup-field-label");
            intro.AddToClassList("add-note__hint");
            card.Add(intro);

            // ── The note box (search-box frame) ──
            var noteBox = new VisualElement { name = "add-note-search" };
            noteBox.AddToClassList("search");
            noteBox.AddToClassList("add-note__search");
            var noteGlow = new VisualElement { name = "add-note-glow" };
            noteGlow.AddToClassList("search-glow");
            noteBox.Add(noteGlow);
            _noteField = new TextField { name = "add-note-field", multiline = true };
            _noteField.AddToClassList("add-note__field");
            noteBox.Add(_noteField);
            _noteField.RegisterCallback<FocusInEvent>(_ => noteBox.AddToClassList("search--active"));
            _noteField.RegisterCallback<FocusOutEvent>(_ => noteBox.RemoveFromClassList("search--active"));
            // Any edit hides the previous error or success message.
            _noteField.RegisterValueChangedCallback(_ => ClearStatus());
            card.Add(noteBox);

            // ── Workflow-tag editor: chips + + Add tag + scrollable menu ──
            var tags = new VisualElement { name = "add-note-tags" };
            tags.AddToClassList("add-note__tags");
            var tagsLabel = new Label("Workflow Tags") { name = "add-note-tags-label" };
            tagsLabel.AddToClassList("popup-field-label");
            tagsLabel.AddToClassList("add-note__tags-label");
            tags.Add(tagsLabel);
            _tagsChips = new VisualElement { name = "add-note-tags-chips" };
            _tagsChips.AddToClassList("add-note__tags-chips");
            tags.Add(_tagsChips);
            _addTagBtn = new Button(ToggleTagMenu) { name = "add-note-add-tag", text = "+ Add tag" };
            _addTagBtn.AddToClassList("add-note__add-tag");
            // Stays disabled until SetWorkflowTags supplies a catalog to pick from.
            _addTagBtn.SetEnabled(false);
            tags.Add(_addTagBtn);
            _tagMenu = new ScrollView(ScrollViewMode.Vertical) { name = "add-note-tag-menu" };
            _tagMenu.AddToClassList("add-note__tag-menu");
            _tagMenu.style.display = DisplayStyle.None;
            tags.Add(_tagMenu);
            // Shows until SetWorkflowTags hides it or SetTagsUnavailable replaces its text.
            _tagsStatus = new Label("Loading tags…") { name = "add-note-tags-status" };
            _tagsStatus.AddToClassList("add-note__tags-status");
            tags.Add(_tagsStatus);
            card.Add(tags);

            // ── Status message (hidden until there's one to show) ──
            _status = new Label { name = "add-note-status" };
            _status.AddToClassList("add-note__status");
            _status.style.display = DisplayStyle.None;
            card.Add(_status);

            // ── Buttons ──
            var row = new VisualElement();
            row.AddToClassList("popup-row");
            card.Add(row);
            _cancelBtn = PopupButton.Build("Cancel", "add-note-cancel-btn", () => Cancelled?.Invoke(), darker: true);
            _confirmBtn = PopupButton.Build("Save", "add-note-confirm-btn", OnSubmit);
            row.Add(_cancelBtn);
            row.Add(_confirmBtn);

            // Focus the note field on open (after layout) and ESC to close.
            schedule.Execute(() => _noteField.Focus());
            RegisterCallback<KeyDownEvent>(evt =>
            {
                // enabledSelf on the note field is false while busy, so Escape cannot cancel
                // during a save or after ShowSuccess. StopPropagation keeps the key from reaching
                // the owning screen.
                if (evt.keyCode == KeyCode.Escape && _noteField.enabledSelf) { Cancelled?.Invoke(); evt.StopPropagation(); }
            });
        }

        // ── Lifecycle, driven by the coordinator ──────────────────────────────

        // The workflow-tag catalog + this item's currently-set tags. Enables the
        // "+ Add tag" button; selecting nothing changed means no tag change on save.
        public void SetWorkflowTags(IReadOnlyList<WorkflowFlagDto> catalog, IEnumerable<int> selectedIds)
        {
            _catalog = catalog ?? Array.Empty<WorkflowFlagDto>();
            // Both sets are reset, so a second call replaces the earlier state instead of merging
            // into it.
            _selected.Clear();
            _original.Clear();
            if (selectedIds != null)
                foreach (var id in selectedIds) { _selected.Add(id); _original.Add(id); }
            _tagsLoaded = true;
            _tagsStatus.style.display = DisplayStyle.None;
            _addTagBtn.SetEnabled(true);
            RenderTags();
        }

        // The catalog/item lookup failed — the modal can still save a note on
        // its own, just not change tags. Keeps the editor disabled.
        public void SetTagsUnavailable()
        {
            _tagsLoaded = false;
            _tagsStatus.text = "Workflow tags unavailable.";
            _tagsStatus.style.display = DisplayStyle.Flex;
            _addTagBtn.SetEnabled(false);
        }

        public void SetBusy(bool busy)
        {
            _noteField.SetEnabled(!busy);
            _confirmBtn.SetEnabled(!busy);
            _cancelBtn.SetEnabled(!busy);
            _closeBtn.SetEnabled(!busy);
            _tagsChips.SetEnabled(!busy);
            _tagMenu.SetEnabled(!busy);
            // Even when not busy, tags that never loaded keep this button disabled.
            _addTagBtn.SetEnabled(!busy && _tagsLoaded);
        }

        public void ShowError(string message)
        {
            SetBusy(false);
            // Re-enables the controls so the user can correct the input and retry; an empty
            // message falls back to a generic one.
            SetStatus(string.IsNullOrEmpty(message) ? "Couldn't save. Try again." : message, "add-note__status--error");
        }

        public void ShowSuccess(string message)
        {
            // Leaves everything disabled, including close, Cancel and Escape, so only the owner
            // can dismiss the modal now.
            SetBusy(true);
            SetStatus(string.IsNullOrEmpty(message) ? "Saved." : message, "add-note__status--success");
        }

        // ── Tag editor ────────────────────────────────────────────────────────

        private void ToggleTagMenu()
        {
            // The menu's display style doubles as its open flag. The menu is rebuilt on each open
            // so it reflects the current selection.
            bool opening = _tagMenu.style.display == DisplayStyle.None;
            if (opening) BuildTagMenu();
            _tagMenu.style.display = opening ? DisplayStyle.Flex : DisplayStyle.None;
            _addTagBtn.text = opening ? "− Add tag" : "+ Add tag";
        }

        private void BuildTagMenu()
        {
            _tagMenu.Clear();
            int shown = 0;
            foreach (var f in _catalog)
            {
                // Example: catalog ids 1, 2, 3 with `_selected` {2} gives options for 1 and 3
                // only.
                if (_selected.Contains(f.id)) continue;   // skip ones already applied
                shown++;
                // Adding the id calls RenderTags, which rebuilds this open menu, so the option
                // just clicked disappears. The label falls back from name to code to "#id".
                var option = new Button(() => { _selected.Add(f.id); RenderTags(); }) { text = f.name ?? f.code ?? $"#{f.id}" };
                option.AddToClassList("add-note__tag-option");
                _tagMenu.Add(option);
            }
            // Reached when every catalog entry is already selected or the catalog is empty.
            if (shown == 0)
            {
                var none = new Label("All tags added") { pickingMode = PickingMode.Ignore };
                none.AddToClassList("add-note__tag-empty");
                _tagMenu.Add(none);
            }
        }

        private void RenderTags()
        {
            _tagsChips.Clear();
            foreach (var id in _selected)
            {
                // This is a linear lookup for each chip. An id missing from the catalog still gets
                // a chip, labelled "#id".
                var flag = System.Linq.Enumerable.FirstOrDefault(_catalog, f => f.id == id);
                string chipLabel = flag?.name ?? flag?.code ?? $"#{id}";
                var chip = new VisualElement();
                chip.AddToClassList("add-note__tag");
                var label = new Label(chipLabel) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("add-note__tag-label");
                chip.Add(label);
                // The lambda captures this chip's id. Removing it re-renders, and an open menu
                // then lists the tag again.
                var remove = new Button(() => { _selected.Remove(id); RenderTags(); }) { text = "×" };
                remove.AddToClassList("add-note__tag-remove");
                chip.Add(remove);
                _tagsChips.Add(chip);
            }
            // The menu renders with the current selection excluded, so refresh it
            // while it's open to drop a just-added tag and show a just-removed one.
            if (_tagMenu.style.display == DisplayStyle.Flex) BuildTagMenu();
        }

        /// <summary>
        /// Example: original {1,2} and selected {2,1} is unchanged; selected {1} is changed.
        /// </summary>
        private bool TagsChanged() => _tagsLoaded && !_selected.SetEquals(_original);

        // ── Submit ────────────────────────────────────────────────────────────

        private void OnSubmit()
        {
            // Trimming means a note of only whitespace counts as no note.
            string noteText = (_noteField.value ?? string.Empty).Trim();
            bool hasNote = !string.IsNullOrEmpty(noteText);
            bool tagsChanged = TagsChanged();

            // With nothing to save, nothing is raised and the controls stay enabled for another
            // try.
            if (!hasNote && !tagsChanged)
            {
                ShowError("Add a note or change a tag first.");
                return;
            }

            SetBusy(true);
            // A null modifier strips the error and success styling, so "Saving…" appears neutral.
            SetStatus("Saving…", null);
            Submitted?.Invoke(new NoteSubmission
            {
                Note = hasNote ? noteText : null,
                FlagIds = System.Linq.Enumerable.ToList(_selected),
                FlagsChanged = tagsChanged,
            });
        }

        private void SetStatus(string message, string modifier)
        {
            // Both modifiers are removed first so at most one style applies.
            _status.RemoveFromClassList("add-note__status--error");
            _status.RemoveFromClassList("add-note__status--success");
            if (!string.IsNullOrEmpty(modifier)) _status.AddToClassList(modifier);
            _status.text = message;
            _status.style.display = DisplayStyle.Flex;
        }

        private void ClearStatus()
        {
            // Clears the modifier classes too, so the next message starts neutral.
            _status.text = string.Empty;
            _status.style.display = DisplayStyle.None;
            _status.RemoveFromClassList("add-note__status--error");
            _status.RemoveFromClassList("add-note__status--success");
        }
    }
}
