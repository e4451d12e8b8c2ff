/*
 * Shows a chip with a rotating spinner and a caption while a GearLoadStore reports a load, but
 * only once the load has lasted past a short delay. Apply runs at construction and on every store
 * Changed event: it hides everything when loading stops, and otherwise updates the caption and, if
 * idle, schedules Show. The two scheduled items record the phase: _reveal is set while waiting,
 * _spin while visible, and both are null when hidden.
 */
using VelvoVo.ZenneLor.Core.Equipment;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // The corner chip with a spinner and the name of the gear being loaded, shown while the store reports a load in progress.
    public sealed class GearLoadIndicator
    {
        private const string ElementName = "gear-load-indicator";
        private const string SpinnerName = "gear-load-indicator-spinner";
        private const string LabelName = "gear-load-indicator-label";
        private const string VisibleClass = "gear-load-indicator--visible";

        // Loads that finish within this delay never show the chip, so it does not flicker.
        private const long ShowDelayMilliseconds = 300L;

        private const long SpinIntervalMilliseconds = 16L;
        private const float DegreesPerMillisecond = 0.36f;

        private readonly VisualElement _chip;
        private readonly VisualElement _spinner;
        private readonly Label _label;
        private readonly GearLoadStore _store;
        private IVisualElementScheduledItem _reveal;
        private IVisualElementScheduledItem _spin;
        private float _angle;

        public GearLoadIndicator(VisualElement root, GearLoadStore store)
        {
            _chip = root.Q<VisualElement>(ElementName);
            _spinner = _chip?.Q<VisualElement>(SpinnerName);
            _label = _chip?.Q<Label>(LabelName);
            _store = store;
            // If the chip, its spinner, its label or the store is missing, the indicator stays
            // inert and never subscribes to the store.
            if (_spinner == null || _label == null || _store == null)
            {
                return;
            }

            Apply();
            _store.Changed += Apply;
            // Unsubscribes when the root leaves its panel, so the store stops calling into
            // detached elements.
            root.RegisterCallback<DetachFromPanelEvent>(_ => _store.Changed -= Apply);
        }

        private void Apply()
        {
            if (!_store.IsLoading)
            {
                Hide();
                return;
            }

            _label.text = Caption(_store.LoadingName);

            // Already revealed or already waiting to be - only the caption changes.
            if (_reveal != null || _spin != null)
            {
                return;
            }

            _reveal = _chip.schedule.Execute(Show).StartingIn(ShowDelayMilliseconds);
        }

        private void Show()
        {
            // Cleared before the spin starts, so from here on only _spin marks the visible phase.
            _reveal = null;
            _chip.AddToClassList(VisibleClass);
            _spin = _chip.schedule.Execute(Spin).Every(SpinIntervalMilliseconds);
        }

        private void Hide()
        {
            _reveal?.Pause();
            // Pausing stops the pending reveal or the running spin; nulling both lets the next
            // load start a fresh delay.
            _reveal = null;
            _spin?.Pause();
            _spin = null;
            _chip.RemoveFromClassList(VisibleClass);
        }

        private void Spin(TimerState timer)
        {
            // deltaTime is in milliseconds, so 0.36 degrees per millisecond is one full turn per
            // second; a 16 ms tick advances about 5.76 degrees, and the modulo keeps the angle
            // below 360.
            _angle = (_angle + (timer.deltaTime * DegreesPerMillisecond)) % 360f;
            _spinner.style.rotate = new StyleRotate(new Rotate(new Angle(_angle, AngleUnit.Degree)));
        }

        private static string Caption(string name)
        {
            return string.IsNullOrEmpty(name) ? "Loading…" : $"Loading “{name}”…";
        }
    }
}
