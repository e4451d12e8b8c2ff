using System;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// Reusable Vector3 numeric field.
    ///
    /// Renders a single unified widget: a plus-shaped D-pad (left/right = X,
    /// up/down = Y) with Z± on a side column, alongside three numeric sliders
    /// stacked vertically (X / Y / Z) that share one range and default
    /// reset value.
    /// </summary>
    public sealed class Vector3FieldElement : VisualElement
    {
        public new class UxmlFactory : UxmlFactory<Vector3FieldElement> { }

        public event Action<int, float> AxisChanged;

        public StepperSliderElement X { get; }
        public StepperSliderElement Y { get; }
        public StepperSliderElement Z { get; }

        public Button ResetButton { get; }

        /// <summary>
        /// Container in the bottom-LEFT of the footer row. Mount consistency
        /// checkboxes (or any other affordance) here; Reset stays on the right.
        /// </summary>
        public VisualElement FooterLeft { get; }

        public Vector3FieldElement() : this("x", "y", "z") { }

        public Vector3FieldElement(string xLabel, string yLabel, string zLabel)
        {
            AddToClassList("vector3-field");

            X = BuildAxis("x", xLabel, 0);
            Y = BuildAxis("y", yLabel, 1);
            Z = BuildAxis("z", zLabel, 2);

            // ── Main row: D-pad (left) + 3 stacked sliders (right) ──
            var row = new VisualElement();
            row.AddToClassList("vector3-field__row");

            // Left column: X/Y D-pad with Z± buttons to its right
            var controlsCol = new VisualElement();
            controlsCol.AddToClassList("vector3-field__controls");

            var dpad = new VisualElement();
            dpad.AddToClassList("vector3-field__dpad");
            dpad.Add(MakeDpadButton("vector3-field__dpad-btn--up",    () => Y.StepUp()));
            dpad.Add(MakeDpadButton("vector3-field__dpad-btn--down",  () => Y.StepDown()));
            dpad.Add(MakeDpadButton("vector3-field__dpad-btn--left",  () => X.StepDown()));
            dpad.Add(MakeDpadButton("vector3-field__dpad-btn--right", () => X.StepUp()));
            var dpadCenter = new Label("+") { pickingMode = PickingMode.Ignore };
            dpadCenter.AddToClassList("vector3-field__dpad-center");
            dpad.Add(dpadCenter);
            controlsCol.Add(dpad);

            var zBtns = new VisualElement();
            zBtns.AddToClassList("vector3-field__z-btns");
            zBtns.Add(MakeDpadButton("vector3-field__dpad-btn--z-plus",  () => Z.StepUp()));
            zBtns.Add(MakeDpadButton("vector3-field__dpad-btn--z-minus", () => Z.StepDown()));
            controlsCol.Add(zBtns);

            row.Add(controlsCol);

            // Right column: three sliders stacked vertically
            var sliders = new VisualElement();
            sliders.AddToClassList("vector3-field__sliders");
            sliders.Add(X);
            sliders.Add(Y);
            sliders.Add(Z);
            row.Add(sliders);

            Add(row);

            // ── Footer: left container + Reset on the right ──
            var footer = new VisualElement();
            footer.AddToClassList("vector3-field__footer");

            FooterLeft = new VisualElement();
            FooterLeft.AddToClassList("vector3-field__footer-left");
            footer.Add(FooterLeft);

            ResetButton = new Button { name = "vector3-field-reset", text = Localizable.Text("Reset") };
            ResetButton.AddToClassList("vector3-field__reset");
            ResetButton.clicked += Reset;
            footer.Add(ResetButton);

            Add(footer);
        }

        /// <summary>
        /// Unified numeric range across X, Y, and Z.
        /// </summary>
        public void SetRange(float low, float high)
        {
            X.SetRange(low, high);
            Y.SetRange(low, high);
            Z.SetRange(low, high);
        }

        /// <summary>
        /// Overrides the step on every axis. Null restores per-axis defaults
        /// (each slider keeps its own step).
        /// </summary>
        public void SetStepOverride(float? step)
        {
            X.StepOverride = step;
            Y.StepOverride = step;
            Z.StepOverride = step;
        }

        /// <summary>Silently applies external values (e.g. snapshot restore).</summary>
        public void SetValuesWithoutNotify(float x, float y, float z)
        {
            X.SetValueWithoutNotify(x);
            Y.SetValueWithoutNotify(y);
            Z.SetValueWithoutNotify(z);
        }

        /// <summary>
        /// Sets unified range, all three axis values, and the shared curve in
        /// one call. Use this when restoring a snapshot whose range and
        /// per-axis values were captured at different times.
        /// </summary>
        public void SetRangeAndValues(float low, float high, float x, float y, float z, ISliderCurve curve = null)
        {
            X.SetRangeAndValue(low, high, x, curve);
            Y.SetRangeAndValue(low, high, y, curve);
            Z.SetRangeAndValue(low, high, z, curve);
        }

        /// <summary>
        /// Per-all-axes default the Reset button writes back when clicked.
        /// Caller should set this to the field's neutral value (0 for
        /// offsets, 1 for multipliers, etc.) once after construction.
        /// </summary>
        public float ResetValue { get; set; }

        /// <summary>
        /// Master axis enable. Disabling greys all three sliders and blocks
        /// their value changes. Reset remains live so the field can always
        /// be reset.
        /// </summary>
        public void SetEnabledAxes(bool enabled)
        {
            X.SetEnabled(enabled);
            Y.SetEnabled(enabled);
            Z.SetEnabled(enabled);
        }

        public void Reset()
        {
            X.Value = ResetValue;
            Y.Value = ResetValue;
            Z.Value = ResetValue;
        }

        // ── Construction helpers ──

        private StepperSliderElement BuildAxis(string axisKey, string labelText, int axisIndex)
        {
            var slider = new StepperSliderElement(labelText) { name = "vector3-field-" + axisKey };
            slider.AddToClassList("vector3-field__axis");
            slider.AddToClassList("vector3-field__axis--" + axisKey);

            slider.ValueChanged += v => AxisChanged?.Invoke(axisIndex, v);

            return slider;
        }

        /// <summary>
        /// Builds a D-pad arrow button with a single permanent stepper-slider__step
        /// base class plus a per-slot modifier class. Hold-to-repeat is wired in
        /// whenever onStep is supplied, giving press-and-hold auto-step.
        /// </summary>
        private Button MakeDpadButton(string modifierClass, Action onStep)
        {
            var btn = new Button();
            btn.AddToClassList("stepper-slider__step");
            btn.AddToClassList("vector3-field__dpad-btn");
            btn.AddToClassList(modifierClass);
            if (onStep != null) WireHoldRepeat(btn, onStep);
            return btn;
        }

        private static void WireHoldRepeat(Button btn, Action action)
        {
            const long HOLD_DELAY_MS = 500;
            const long REPEAT_INTERVAL_MS = 100;

            IVisualElementScheduledItem repeat = null;

            void StopRepeat()
            {
                repeat?.Pause();
                repeat = null;
            }

            btn.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.LeftMouse) return;
                action();
                repeat = btn.schedule.Execute(action).StartingIn(HOLD_DELAY_MS).Every(REPEAT_INTERVAL_MS);
            }, TrickleDown.TrickleDown);

            btn.RegisterCallback<PointerUpEvent>(_ => StopRepeat(), TrickleDown.TrickleDown);
            btn.RegisterCallback<PointerCaptureOutEvent>(_ => StopRepeat());
        }
    }
}
