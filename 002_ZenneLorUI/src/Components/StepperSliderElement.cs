using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// A "−  ▰▰▰▰▰▰  +" control — a slider with step buttons and an optional label.
    /// </summary>
    public sealed class StepperSliderElement : VisualElement
    {
        public class UxmlFactory : UxmlFactory<StepperSliderElement> { }

        public event Action<float> ValueChanged;

        private readonly Label _label;
        private readonly Button _minus;
        private readonly Slider _slider;
        private readonly Button _plus;
        private readonly TextField _valueField;

        private float? _stepOverride;
        private ISliderCurve _curve;
        private bool _suppressEvents;

        public StepperSliderElement() : this(null) { }

        public StepperSliderElement(string labelText)
        {
            AddToClassList("stepper-slider");

            _label = new Label(labelText ?? string.Empty) { name = "stepper-slider-label", pickingMode = PickingMode.Ignore };
            _label.AddToClassList("stepper-slider__label");
            if (string.IsNullOrEmpty(labelText)) _label.style.display = DisplayStyle.None;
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
                // Slider.value is slider-space; Value/LowValue/HighValue are the
                // caller's space. Convert at this single boundary.
                var value = FromSlider(evt.newValue);
                _valueField.SetValueWithoutNotify(FormatValue(value));
                if (_suppressEvents) return;
                ValueChanged?.Invoke(value);
            });
            Add(_slider);

            _plus = new Button { name = "stepper-slider-plus" };
            _plus.AddToClassList("stepper-slider__step");
            _plus.AddToClassList("stepper-slider__step--plus");
            WireHoldRepeat(_plus, () => Step(1));
            Add(_plus);

            _valueField = new TextField { name = "stepper-slider-value", isDelayed = true };
            _valueField.AddToClassList("stepper-slider__value");
            _valueField.SetValueWithoutNotify(FormatValue(_slider.value));
            _valueField.RegisterValueChangedCallback(evt => CommitTypedValue(evt.newValue));
            Add(_valueField);
        }

        // ── Props ──────────────────────────────────────────────────────

        public string LabelText { get => _label.text; set { _label.text = value ?? string.Empty; _label.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex; } }

        public float LowValue { get => FromSlider(_slider.lowValue); set => _slider.lowValue = ToSlider(value); }
        public float HighValue { get => FromSlider(_slider.highValue); set => _slider.highValue = ToSlider(value); }

        public float Value { get => FromSlider(_slider.value); set => _slider.value = ToSlider(value); }

        /// <summary>
        /// When set, every +/- click (and hold-repeat tick) moves the slider this
        /// much instead of a fiftieth of its high value.
        /// </summary>
        public float? StepOverride { get => _stepOverride; set => _stepOverride = value; }

        /// <summary>The underlying slider — exposed so callers can read the range for ticks, etc.</summary>
        public Slider Slider => _slider;

        public Button MinusButton => _minus;
        public Button PlusButton => _plus;

        /// <summary>One step up from the current value (same as the + button).</summary>
        public void StepUp() => Step(1);

        /// <summary>One step down from the current value (same as the − button).</summary>
        public void StepDown() => Step(-1);

        /// <summary>Narrow the slider range in place without disturbing the current value.</summary>
        public void SetRange(float low, float high)
        {
            _suppressEvents = true;
            try
            {
                _slider.lowValue = ToSlider(low);
                _slider.highValue = ToSlider(high);
            }
            finally { _suppressEvents = false; }
        }

        /// <summary>Set low/high/value together, no events fired.</summary>
        public void SetRangeAndValue(float low, float high, float value, ISliderCurve curve = null)
        {
            _suppressEvents = true;
            try
            {
                _curve = curve;
                var positionLow = ToSlider(low);
                var positionHigh = ToSlider(high);
                // Park value between the bounds before narrowing, so the new
                // value is never clamped by the old range.
                _slider.lowValue = Mathf.Min(_slider.lowValue, positionLow);
                _slider.highValue = Mathf.Max(_slider.highValue, positionHigh);
                _slider.SetValueWithoutNotify(ToSlider(value));
                _slider.lowValue = positionLow;
                _slider.highValue = positionHigh;
                _valueField.SetValueWithoutNotify(FormatValue(value));
            }
            finally { _suppressEvents = false; }
        }

        public void SetValueWithoutNotify(float value)
        {
            _suppressEvents = true;
            try
            {
                _slider.SetValueWithoutNotify(ToSlider(value));
                _valueField.SetValueWithoutNotify(FormatValue(value));
            }
            finally { _suppressEvents = false; }
        }

        private void Step(int direction)
        {
            var delta = _stepOverride ?? Mathf.Max(0.0001f, _slider.highValue / 50f);
            _slider.value = Mathf.Clamp(_slider.value + direction * delta, _slider.lowValue, _slider.highValue);
        }

        private void CommitTypedValue(string text)
        {
            if (TryParseValue(text, out var parsed))
            {
                Value = Mathf.Clamp(parsed, LowValue, HighValue);
            }
            _valueField.SetValueWithoutNotify(FormatValue(Value));
        }

        // ── Slider-space ⇄ display ─────────────────────────────────────
        // Without a curve the slider position is the caller's value; with one
        // they cross here — value → position for lowValue/highValue/
        // SetValueWithoutNotify, position → value for the Value property and the
        // value-changed callback. Everything downstream (ticks, thumbs, track
        // fill) reads the slider's own low/high, so it lands in position space
        // too; the numeric field shows the value.

        private float ToSlider(float value) => _curve?.ToTravel(value) ?? value;
        private float FromSlider(float position) => _curve?.ToValue(position) ?? position;

        // ── Formatting ─────────────────────────────────────────────────

        /// <summary>Parses the typed value culture-neutrally, accepting either a comma or a point as the decimal separator.</summary>
        private static bool TryParseValue(string text, out float value)
        {
            var cleaned = (text ?? string.Empty).Trim().Replace(',', '.');
            return float.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static string FormatValue(float value) => value.ToString("F2", CultureInfo.InvariantCulture);

        // ── Hold-repeat wiring ─────────────────────────────────────────

        private static void WireHoldRepeat(Button btn, Action action)
        {
            IVisualElementScheduledItem repeat = null;
            btn.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.LeftMouse) return;
                action();
                repeat = btn.schedule.Execute(action).StartingIn(500).Every(100);
            }, TrickleDown.TrickleDown);

            void Stop()
            {
                repeat?.Pause();
                repeat = null;
            }
            btn.RegisterCallback<PointerUpEvent>(evt => Stop(), TrickleDown.TrickleDown);
            btn.RegisterCallback<PointerCaptureOutEvent>(evt => Stop(), TrickleDown.NoTrickleDown);
        }
    }
}
