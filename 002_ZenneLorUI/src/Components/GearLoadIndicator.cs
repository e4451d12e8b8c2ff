using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // A chip that shows, after a short delay, while gear is loading, with a
    // spinning glyph and the name of what is being loaded.
    public sealed class GearLoadIndicator
    {
        private const string ElementName = "gear-load-indicator";

        private const string SpinnerName = "gear-load-indicator-spinner";
        private const string LabelName = "gear-load-indicator-label";
        private const string VisibleClass = "gear-load-indicator--visible";
        private const long ShowDelayMilliseconds = 300L; // Deferred so a load that finishes quickly
                                                         // never flashes the chip.

        private const long SpinIntervalMilliseconds = 16L; // Runs only while the chip is shown.
        private const float DegreesPerMillisecond = 0.36f; // 0.36 deg/ms is one turn per second.

        private readonly VisualElement _chip;
        private readonly VisualElement _spinner;
        private readonly Label _label;
        private readonly GearLoadStore _store;
        private readonly LanguageStore _languageStore;
        private IVisualElementScheduledItem _reveal;
        private IVisualElementScheduledItem _spin;
        private float _angle;

        public GearLoadIndicator(VisualElement root, GearLoadStore store, LanguageStore languageStore)
        {
            _languageStore = languageStore;
            _chip = root.Q<VisualElement>(ElementName);
            _spinner = _chip?.Q<VisualElement>(SpinnerName);
            _label = _chip?.Q<Label>(LabelName);
            _store = store;

            if (_spinner == null || _label == null || _store == null) // A root without the chip, or no store, leaves nothing to show.
            {
                return;
            }

            Apply();
            _store.Changed += Apply;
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

            if (_reveal != null || _spin != null) // Already waiting or showing — the caption above still updates, so two loads overlapping rename the pending chip rather than scheduling a second one.
            {
                return;
            }

            _reveal = _chip.schedule.Execute(Show).StartingIn(ShowDelayMilliseconds);
        }

        private void Show()
        {
            _reveal = null;
            _chip.AddToClassList(VisibleClass);
            _spin = _chip.schedule.Execute(Spin).Every(SpinIntervalMilliseconds);
        }

        private void Hide()
        {
            _reveal?.Pause(); // A load that finished before the delay lapsed never showed, so the pending reveal is cancelled with it.
            _reveal = null;
            _spin?.Pause();
            _spin = null;
            _chip.RemoveFromClassList(VisibleClass);
        }

        private void Spin(TimerState timer)
        {
            _angle = (_angle + (timer.deltaTime * DegreesPerMillisecond)) % 360f;
            _spinner.style.rotate = new StyleRotate(new Rotate(new Angle(_angle, AngleUnit.Degree)));
        }

        private string Caption(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                return _languageStore.Translate("Loading “{0}”…", name);
            }

            return _languageStore.Translate("Loading…");
        }
    }
}
