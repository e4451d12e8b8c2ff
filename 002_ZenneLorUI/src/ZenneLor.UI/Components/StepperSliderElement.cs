using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// A reusable row with a Label, a minus stepper, a Slider, a plus stepper, and a
    /// keyboard-typable value text field. Signals ValueChanged on user-driven edits only
    /// (slider drag, stepper click, or typed commit). Programmatic value updates go
    /// through SetValueWithoutNotify / SetRange / SetRangeAndValue which suppress the
    /// event so the consumer does not see a feedback loop.
    /// Label, low and high are set through properties.
    /// </summary>
    public sealed class StepperSliderElement : VisualElement
    {
        readonly Label _label;
        readonly Button _minus;
        readonly Slider _slider;
        readonly Button _plus;
        readonly TextField _valueField;

        float? _stepOverride;
        bool _suppressEvents;

        /// <summary>Fired after a user edit (slider drag, stepper click,
        /// or value-field commit). NOT fired by SetValueWithoutNotify /
        /// SetRange / SetRangeAndValue.</summary>
        public event Action<float> ValueChanged;

        public StepperSliderElement() : this(null) { }
        public StepperSliderElement(string labelText)
        {
            AddToClassList("stepper-slider");

            _label = new Label(labelText ?? string.Empty)
            {
                name = "stepper-slider-label",
                pickingMode = PickingMode.Ignore,
            };
            _label.AddToClassList("stepper-slider__label");
            if (string.IsNullOrEmpty(labelText))
            {
                _label.style.display = DisplayStyle.None;
            }
            Add(_label);

            _minus = new Button { name = "stepper-slider-minus" };
            _minus.AddToClassList("stepper-slider__step");
            _minus.AddToClassList("stepper-slider__step--minus");
            WireHoldRepeat(_minus, () => Step(-1));
            Add(_minus);

            _slider = new Slider { name = "stepper-slider-slider", lowValue = -1f, highValue = 1f, value = 0f };
            _slider.AddToClassList("stepper-slider__slider");
            _slider.RegisterValueChangedCallback(evt =>
            {
                _valueField.SetValueWithoutNotify(FormatValue(evt.newValue));
                if (_suppressEvents)
                {
                    return;
                }
                ValueChanged?.Invoke(evt.newValue);
            });
            Add(_slider);

            _plus = new Button { name = "stepper-slider-plus" };
            _plus.AddToClassList("stepper-slider__step");
            _plus.AddToClassList("stepper-slider__step--plus");
            WireHoldRepeat(_plus, () => Step(+1));
            Add(_plus);

            _valueField = new TextField { name = "stepper-slider-value", isDelayed = true };
            _valueField.AddToClassList("stepper-slider__value");
            _valueField.SetValueWithoutNotify(FormatValue(_slider.value));
            _valueField.RegisterValueChangedCallback(evt => CommitTypedValue(evt.newValue));
            Add(_valueField);
        }

        public string LabelText
        {
            get => _label.text;
            set
            {
                _label.text = value ?? string.Empty;
                _label.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public float LowValue
        {
            get => _slider.lowValue;
            set => _slider.lowValue = value;
        }

        public float HighValue
        {
            get => _slider.highValue;
            set => _slider.highValue = value;
        }

        public float Value
        {
            get => _slider.value;
            set => _slider.value = value;
        }

        /// <summary>Optional per-step delta. Null = auto (high value / 50).</summary>
        public float? StepOverride
        {
            get => _stepOverride;
            set => _stepOverride = value;
        }

        /// <summary>The inner slider.</summary>
        public Slider Slider => _slider;

        public Button MinusButton => _minus;

        public Button PlusButton => _plus;

        public void StepUp()
        {
            Step(+1);
        }

        public void StepDown()
        {
            Step(-1);
        }

        /// <summary>Updates the slider's bounds without firing ValueChanged.</summary>
        public void SetRange(float low, float high)
        {
            _suppressEvents = true;
            try
            {
                _slider.lowValue = low;
                _slider.highValue = high;
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>Updates both the slider's bounds and its value without firing
        /// ValueChanged. Safe even when the new value falls outside the previously-set
        /// bounds: temporarily widens them across the assignment so Slider.value's own
        /// clamp doesn't bring the value back inside the old range, then restores the
        /// intended bounds for subsequent stepper/drag input.</summary>
        public void SetRangeAndValue(float low, float high, float value)
        {
            _suppressEvents = true;
            try
            {
                _slider.lowValue = Mathf.Min(_slider.lowValue, low);
                _slider.highValue = Mathf.Max(_slider.highValue, high);
                _slider.SetValueWithoutNotify(value);
                _slider.lowValue = low;
                _slider.highValue = high;
                _valueField.SetValueWithoutNotify(FormatValue(value));
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        public void SetValueWithoutNotify(float value)
        {
            _suppressEvents = true;
            try
            {
                _slider.SetValueWithoutNotify(value);
                _valueField.SetValueWithoutNotify(FormatValue(value));
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        void Step(int direction)
        {
            float step = _stepOverride ?? Mathf.Max(0.0001f, _slider.highValue / 50f);
            float clamped = Mathf.Clamp(_slider.value + direction * step, _slider.lowValue, _slider.highValue);
            _slider.value = clamped;
            // The Slider's own ValueChanged propagates to ValueChanged subscribers.
        }

        void CommitTypedValue(string text)
        {
            if (TryParseValue(text, out float parsed))
            {
                _slider.value = Mathf.Clamp(parsed, _slider.lowValue, _slider.highValue);
            }
            // Re-display the field with the canonical formatting (clamped or restored to
            // current value when the entry was malformed).
            _valueField.SetValueWithoutNotify(FormatValue(_slider.value));
        }

        static bool TryParseValue(string text, out float value)
        {
            string trimmed = (text ?? string.Empty).Trim();
            // Accept either '.' or ',' as the decimal separator and parse with the invariant
            // culture either way.
            string normalized = trimmed.Replace(',', '.');
            return float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        static string FormatValue(float value) => value.ToString("F2", CultureInfo.InvariantCulture);

        /// <summary>Wires tap-and-hold repeat onto a stepper button: a single step on
        /// press, then repeating every 100ms once the button has been held for 500ms.
        /// Repeat stops on pointer-up or pointer-capture-out.</summary>
        static void WireHoldRepeat(Button btn, Action action)
        {
            const long initialDelayMs = 500;
            const long repeatIntervalMs = 100;

            IVisualElementScheduledItem repeat = null;

            void StopRepeat()
            {
                repeat?.Pause();
                repeat = null;
            }

            btn.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.LeftMouse)
                {
                    return;
                }
                action();
                repeat = btn.schedule.Execute(action)
                    .StartingIn(initialDelayMs)
                    .Every(repeatIntervalMs);
            }, TrickleDown.TrickleDown);

            btn.RegisterCallback<PointerUpEvent>(_ => StopRepeat(), TrickleDown.TrickleDown);
            btn.RegisterCallback<PointerCaptureOutEvent>(_ => StopRepeat());
        }

        public class UxmlFactory : UxmlFactory<StepperSliderElement> { }
    }
}
