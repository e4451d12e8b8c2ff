/*
 * Provides a draggable UI Toolkit panel where an admin edits an item's title, description and a
 * position, rotation and scale transform. The host pushes values in with SetDetails, SetValues or
 * SyncValues. User edits to any of the nine number fields raise Changed with a full snapshot, and
 * the two buttons only raise SaveRequested or CancelRequested. The shared _suppress flag keeps
 * programmatic writes from being reported as user edits. SetBusy locks input during a save, and
 * ShowError or ShowSuccess unlock it and show a status line that the next edit clears.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Equipment;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// The admin-only place to review an item's details and transform and put them
    /// right, built in UITK.
    /// </summary>
    public sealed class AdminTransformPanel : VisualElement
    {
        private readonly TextField _titleField;
        private readonly TextField _descField;
        /// <summary>
        /// Each array holds the X, Y and Z fields at indexes 0, 1 and 2, filled in that order by
        /// BuildRow; CurrentValues, SetValues and SyncValues all rely on that order.
        /// </summary>
        private readonly FloatField[] _pos = new FloatField[3];
        private readonly FloatField[] _rot = new FloatField[3];
        private readonly FloatField[] _scale = new FloatField[3];
        private readonly Label _status;
        private readonly Button _saveBtn;
        private readonly Button _revertBtn;
        private readonly Label _title;

        /// <summary>
        /// This is true only while SetValues or SyncValues write fields, so OnFieldChanged ignores
        /// anything that fires during those writes.
        /// </summary>
        private bool _suppress;
        private bool _dragging;
        /// <summary>
        /// The pointer and panel positions are recorded once at drag start, and every move is
        /// measured from them rather than from the previous move.
        /// </summary>
        private Vector2 _pointerStart;
        private Vector2 _panelStart;

        public event Action<TransformOverride> Changed;
        public event Action SaveRequested;
        public event Action CancelRequested;

        public AdminTransformPanel()
        {
            AddToClassList("admin-xform");
            pickingMode = PickingMode.Position;

            _title = new Label("⠿  Edit Item — Admin") { name = "admin-xform-title", tooltip = "Drag to move" };
            _title.AddToClassList("admin-xform__title");
            _title.RegisterCallback<PointerDownEvent>(OnDragStart);
            _title.RegisterCallback<PointerMoveEvent>(OnDragMove);
            _title.RegisterCallback<PointerUpEvent>(OnDragEnd);
            Add(_title);

            // The out parameters assign the readonly text fields, which is only possible because
            // BuildDetailRow is called from this constructor.
            Add(BuildDetailRow("Title", out _titleField, false));
            Add(BuildDetailRow("Description", out _descField, true));

            // BuildRow fills the given array in place, so the position, rotation and scale arrays
            // are populated once these calls return.
            Add(BuildRow("Position", _pos));
            Add(BuildRow("Rotation", _rot));
            Add(BuildRow("Scale", _scale));

            _status = new Label
            {
                name = "admin-xform-status",
            };
            _status.AddToClassList("admin-xform__status");
            // The status line stays hidden until SetStatus shows it.
            _status.style.display = DisplayStyle.None;
            Add(_status);

            var buttons = new VisualElement();
            buttons.AddToClassList("admin-xform__buttons");

            // Revert only raises the event; restoring the fields is left to whoever handles it,
            // for example by calling SetValues.
            _revertBtn = new Button(() => CancelRequested?.Invoke())
            {
                text = "Revert",
                name = "admin-xform-revert",
            };
            _revertBtn.AddToClassList("admin-xform__btn");

            _saveBtn = new Button(() => SaveRequested?.Invoke())
            {
                text = "Save",
                name = "admin-xform-save",
            };
            _saveBtn.AddToClassList("admin-xform__btn");
            _saveBtn.AddToClassList("admin-xform__btn--save");

            buttons.Add(_revertBtn);
            buttons.Add(_saveBtn);
            Add(buttons);
        }

        // ----- Details ---------------------------------------------------------

        public string CurrentName => _titleField.value ?? string.Empty;
        public string CurrentDescription => _descField.value ?? string.Empty;

        public void SetDetails(string name, string description)
        {
            // Writing without notify skips the ClearStatus callback, so loading details leaves any
            // shown status message in place.
            _titleField.SetValueWithoutNotify(name ?? string.Empty);
            _descField.SetValueWithoutNotify(description ?? string.Empty);
        }

        /// <summary>
        /// A new snapshot is built from all nine fields on every read.
        /// </summary>
        public TransformOverride CurrentValues => new TransformOverride(
            new AxisVec3(_pos[0].value, _pos[1].value, _pos[2].value),
            new AxisVec3(_rot[0].value, _rot[1].value, _rot[2].value),
            new AxisVec3(_scale[0].value, _scale[1].value, _scale[2].value));

        public void SetValues(TransformOverride t)
        {
            // With the flag set, no field write here reaches subscribers of Changed.
            _suppress = true;
            _pos[0].SetValueWithoutNotify(t.Position.X);
            _pos[1].SetValueWithoutNotify(t.Position.Y);
            _pos[2].SetValueWithoutNotify(t.Position.Z);
            _rot[0].SetValueWithoutNotify(t.Rotation.X);
            _rot[1].SetValueWithoutNotify(t.Rotation.Y);
            _rot[2].SetValueWithoutNotify(t.Rotation.Z);
            _scale[0].SetValueWithoutNotify(t.Scale.X);
            _scale[1].SetValueWithoutNotify(t.Scale.Y);
            _scale[2].SetValueWithoutNotify(t.Scale.Z);
            _suppress = false;
        }

        /// <summary>
        /// Shows the stored transform without disturbing a field the user is driving.
        /// The focused field, and anything inside it, is left as the user has it.
        /// </summary>
        public void SyncValues(TransformOverride t)
        {
            // When the panel is not attached, focusController is null, so nothing counts as
            // focused and every field is synced.
            var focused = focusController?.focusedElement as VisualElement;
            _suppress = true;

            SyncField(_pos[0], t.Position.X, focused);
            SyncField(_pos[1], t.Position.Y, focused);
            SyncField(_pos[2], t.Position.Z, focused);
            SyncField(_rot[0], t.Rotation.X, focused);
            SyncField(_rot[1], t.Rotation.Y, focused);
            SyncField(_rot[2], t.Rotation.Z, focused);
            SyncField(_scale[0], t.Scale.X, focused);
            SyncField(_scale[1], t.Scale.Y, focused);
            SyncField(_scale[2], t.Scale.Z, focused);

            _suppress = false;
        }

        private static void SyncField(FloatField field, float value, VisualElement focused)
        {
            // The Contains check covers the text input nested inside a FloatField, which is what
            // actually holds focus while the user types.
            if (focused != null && (ReferenceEquals(focused, field) || field.Contains(focused)))
                return;

            // A value that only differs by float noise, such as 1.0000001 against 1, is left alone
            // so the displayed text is not rewritten.
            if (Mathf.Approximately(field.value, value))
                return;

            field.SetValueWithoutNotify(value);
        }

        public void SetBusy(bool busy)
        {
            _saveBtn.SetEnabled(!busy);
            _revertBtn.SetEnabled(!busy);
            // Changing the name or the words isn't somewhere to start while a save
            // of the *numbers* is in flight — the two would race each other.
            _titleField.SetEnabled(!busy);
            _descField.SetEnabled(!busy);
            SetFieldsEnabled(!busy);
        }

        /// <summary>
        /// Tells the admin why a save failed — without this the button just stops,
        /// and the exception that did it sits in a log nobody is reading.
        /// </summary>
        public void ShowError(string message)
        {
            // Input is re-enabled first so the admin can correct the values and try again.
            SetBusy(false);
            // A null or empty message falls back to default text, and the modifier class selects
            // the error styling.
            SetStatus(string.IsNullOrEmpty(message) ? "Save failed. Try again." : message, "admin-xform__status--error");
        }

        public void ShowSuccess(string message)
        {
            SetBusy(false);
            SetStatus(string.IsNullOrEmpty(message) ? "Saved." : message, "admin-xform__status--success");
        }

        public void ClearStatus()
        {
            // Hides the line and drops both modifiers; any text or number edit calls this.
            _status.text = string.Empty;
            _status.style.display = DisplayStyle.None;
            _status.RemoveFromClassList("admin-xform__status--error");
            _status.RemoveFromClassList("admin-xform__status--success");
        }

        private VisualElement BuildDetailRow(string label, out TextField field, bool multiline)
        {
            var row = new VisualElement();
            row.AddToClassList("admin-xform__row");
            if (multiline)
                row.AddToClassList("admin-xform__row--tall");

            var l = new Label(label);
            l.AddToClassList("admin-xform__row-label");
            row.Add(l);

            // The description row is the only one built with multiline set to true.
            field = new TextField { multiline = multiline };
            field.AddToClassList("admin-xform__text");
            if (multiline)
                field.AddToClassList("admin-xform__text--multiline");

            // Retyping stops being stale information.
            field.RegisterValueChangedCallback(_ => ClearStatus());

            row.Add(field);
            return row;
        }

        private VisualElement BuildRow(string label, FloatField[] fields)
        {
            var row = new VisualElement();
            row.AddToClassList("admin-xform__row");

            var l = new Label(label);
            l.AddToClassList("admin-xform__row-label");
            row.Add(l);

            var names = new[] { "X", "Y", "Z" };
            for (var i = 0; i < 3; i++)
            {
                // The second argument is the field's maximum text length.
                var field = new FloatField(names[i], 1000);
                field.AddToClassList("admin-xform__field");
                // Any single field change reports all nine values through OnFieldChanged, not just
                // the one that changed.
                field.RegisterValueChangedCallback(_ => OnFieldChanged());
                fields[i] = field;
                row.Add(field);
            }

            return row;
        }

        private void OnDragStart(PointerDownEvent evt)
        {
            // layout is the resolved rectangle inside the parent, so copying it into left and top
            // pins the panel where it already appears before right is released.
            _panelStart = new Vector2(layout.x, layout.y);
            _pointerStart = new Vector2(evt.position.x, evt.position.y);

            // Switch to absolute positioning so the panel can follow the pointer.
            // Keep left edge so right:auto is consistent.
            style.right = StyleKeyword.Auto;
            style.left = _panelStart.x;
            style.top = _panelStart.y;
            _dragging = true;
            // Capturing the pointer keeps move and up events on the title even when the pointer
            // leaves it faster than the panel follows.
            _title.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private void OnDragMove(PointerMoveEvent evt)
        {
            if (!_dragging) return;
            // For example, if the panel starts at (100, 50), the pointer goes down at (300, 60)
            // and then moves to (340, 40), the delta is (40, -20) and the panel moves to (140,
            // 30).
            var delta = new Vector2(evt.position.x, evt.position.y) - _pointerStart;
            var newX = _panelStart.x + delta.x;
            var newY = _panelStart.y + delta.y;

            var parent = this.parent;
            if (parent != null)
            {
                // With an 800-wide parent and a 300-wide panel, x stays within 0 to 500; if the
                // panel is larger than the parent, the Max gives 0 and the panel is pinned at that
                // edge.
                var maxX = Mathf.Max(0f, parent.layout.width - layout.width);
                var maxY = Mathf.Max(0f, parent.layout.height - layout.height);
                newX = Mathf.Clamp(newX, 0f, maxX);
                newY = Mathf.Clamp(newY, 0f, maxY);
            }

            style.left = newX;
            style.top = newY;
            evt.StopPropagation();
        }

        private void OnDragEnd(PointerUpEvent evt)
        {
            // A pointer-up without a matching drag start is ignored and left to propagate.
            if (!_dragging) return;
            _dragging = false;
            _title.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private void SetFieldsEnabled(bool enabled)
        {
            foreach (var f in _pos) f.SetEnabled(enabled);
            foreach (var f in _rot) f.SetEnabled(enabled);
            foreach (var f in _scale) f.SetEnabled(enabled);
        }

        private void OnFieldChanged()
        {
            // Events raised while SetValues or SyncValues are writing are dropped here.
            if (_suppress) return;
            // The old status is cleared before subscribers hear of the edit, so a result they show
            // in response is not wiped.
            ClearStatus();
            Changed?.Invoke(CurrentValues);
        }

        private void SetStatus(string message, string modifier)
        {
            // Both modifiers are removed before one is added, so the line never carries error and
            // success styling at once.
            _status.RemoveFromClassList("admin-xform__status--error");
            _status.RemoveFromClassList("admin-xform__status--success");
            if (!string.IsNullOrEmpty(modifier))
                _status.AddToClassList(modifier);
            _status.text = message;
            _status.style.display = DisplayStyle.Flex;
        }
    }
}
