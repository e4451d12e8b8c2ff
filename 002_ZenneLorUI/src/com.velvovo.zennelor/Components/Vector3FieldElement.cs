/*
 * Builds a UI Toolkit control for editing three float axes. Each axis is a StepperSliderElement,
 * and every slider change is forwarded through AxisChanged with the axis index 0, 1 or 2. A d-pad
 * steps X and Y, a separate pair steps Z, and each of these buttons fires once on press and then
 * repeats while held. The batch setters apply the same call to all three sliders in X, Y, Z order.
 * The footer holds a Reset button and an empty container that callers can fill.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // Compound three-axis control: an XY d-pad and a Z up/down pair beside three StepperSliders
    // (X/Y/Z), with a footer row holding a Reset button.
    public sealed class Vector3FieldElement : VisualElement
    {
        public StepperSliderElement X { get; }
        public StepperSliderElement Y { get; }
        public StepperSliderElement Z { get; }
        public Button ResetButton { get; }
        public VisualElement FooterLeft { get; }

        /// <summary>
        /// Raised with the axis index (0 = X, 1 = Y, 2 = Z) and the new value, wired per slider in
        /// BuildAxis.
        /// </summary>
        public event Action<int, float> AxisChanged;

        /// <summary>
        /// The parameterless form is what UxmlFactory uses, so UXML-created instances get the
        /// labels x, y and z.
        /// </summary>
        public Vector3FieldElement() : this("x", "y", "z") { }

        public Vector3FieldElement(string xLabel, string yLabel, string zLabel)
        {
            AddToClassList("vector3-field");

            X = BuildAxis("x", xLabel, axisIndex: 0);
            Y = BuildAxis("y", yLabel, axisIndex: 1);
            Z = BuildAxis("z", zLabel, axisIndex: 2);

            // Top: control stack (XY d-pad over Z up/down pair) beside the three axis sliders.
            var row = new VisualElement();
            row.AddToClassList("vector3-field__row");

            var controls = new VisualElement();
            controls.AddToClassList("vector3-field__controls");

            var dpad = new VisualElement();
            dpad.AddToClassList("vector3-field__dpad");
            // Up and down step Y; left steps X down and right steps X up.
            dpad.Add(MakeDpadButton("vector3-field__dpad-btn--up", () => Y.StepUp()));
            dpad.Add(MakeDpadButton("vector3-field__dpad-btn--down", () => Y.StepDown()));
            dpad.Add(MakeDpadButton("vector3-field__dpad-btn--left", () => X.StepDown()));
            dpad.Add(MakeDpadButton("vector3-field__dpad-btn--right", () => X.StepUp()));
            // Picking is ignored so the center glyph does not receive pointer events.
            var center = new Label("+") { pickingMode = PickingMode.Ignore };
            center.AddToClassList("vector3-field__dpad-center");
            dpad.Add(center);
            controls.Add(dpad);

            var zBtns = new VisualElement();
            zBtns.AddToClassList("vector3-field__z-btns");
            zBtns.Add(MakeDpadButton("vector3-field__dpad-btn--z-plus", () => Z.StepUp()));
            zBtns.Add(MakeDpadButton("vector3-field__dpad-btn--z-minus", () => Z.StepDown()));
            controls.Add(zBtns);

            row.Add(controls);

            var sliders = new VisualElement();
            sliders.AddToClassList("vector3-field__sliders");
            sliders.Add(X);
            sliders.Add(Y);
            sliders.Add(Z);
            row.Add(sliders);

            Add(row);

            // Bottom footer: Reset button.
            var footer = new VisualElement();
            footer.AddToClassList("vector3-field__footer");

            // Left empty here; it sits in the footer beside the Reset button for other code to add
            // content.
            FooterLeft = new VisualElement();
            FooterLeft.AddToClassList("vector3-field__footer-left");
            footer.Add(FooterLeft);

            ResetButton = new Button { name = "vector3-field-reset", text = "Reset" };
            ResetButton.AddToClassList("vector3-field__reset");
            ResetButton.clicked += Reset;
            footer.Add(ResetButton);

            Add(footer);
        }

        public void SetRange(float low, float high)
        {
            X.SetRange(low, high);
            Y.SetRange(low, high);
            Z.SetRange(low, high);
        }

        /// <summary>Overrides the per-axis up/down buttons' step size for all three axes. Pass null to
        /// clear the override.</summary>
        public void SetStepOverride(float? step)
        {
            X.StepOverride = step;
            Y.StepOverride = step;
            Z.StepOverride = step;
        }

        public void SetValuesWithoutNotify(float x, float y, float z)
        {
            X.SetValueWithoutNotify(x);
            Y.SetValueWithoutNotify(y);
            Z.SetValueWithoutNotify(z);
        }

        /// <summary>
        /// Each slider gets its range and value in one call, instead of calling SetRange and then
        /// SetValuesWithoutNotify.
        /// </summary>
        public void SetRangeAndValues(float low, float high, float x, float y, float z)
        {
            X.SetRangeAndValue(low, high, x);
            Y.SetRangeAndValue(low, high, y);
            Z.SetRangeAndValue(low, high, z);
        }

        /// <summary>Enables or disables the three underlying axis-value rows together; the Reset button
        /// and footer are unaffected.</summary>
        public void SetEnabledAxes(bool enabled)
        {
            X.SetEnabled(enabled);
            Y.SetEnabled(enabled);
            Z.SetEnabled(enabled);
        }

        /// <summary>Resets all three sliders to 0.</summary>
        public void Reset()
        {
            // Goes through each slider's Value setter, unlike SetValuesWithoutNotify.
            X.Value = 0;
            Y.Value = 0;
            Z.Value = 0;
        }

        private StepperSliderElement BuildAxis(string axisKey, string labelText, int axisIndex)
        {
            var axis = new StepperSliderElement(labelText) { name = "vector3-field-" + axisKey };
            axis.AddToClassList("vector3-field__axis");
            axis.AddToClassList("vector3-field__axis--" + axisKey);
            // The lambda captures axisIndex, so each slider reports its own index through
            // AxisChanged.
            axis.ValueChanged += v => AxisChanged?.Invoke(axisIndex, v);
            return axis;
        }

        private Button MakeDpadButton(string modifierClass, Action onStep)
        {
            var btn = new Button();
            btn.AddToClassList("stepper-slider__step");
            btn.AddToClassList("vector3-field__dpad-btn");
            btn.AddToClassList(modifierClass);
            // With a null onStep the button is added without any press or repeat behaviour.
            if (onStep != null) WireHoldRepeat(btn, onStep);
            return btn;
        }

        // Hold-repeat wiring: fires once on press, then after a 500 ms delay every 100 ms, paused on
        // pointer-up or capture-out so it can't drift after release.
        private static void WireHoldRepeat(Button btn, Action action)
        {
            // Shared by the press and release callbacks so a release can stop the repeat that the
            // press started.
            IVisualElementScheduledItem repeat = null;
            btn.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary pointer button (0) starts stepping.
                if (evt.button != 0) return;
                action();
                // Holding for 800 ms runs the action at 0, 500, 600, 700 and 800 ms, five steps in
                // all.
                repeat = btn.schedule.Execute(action).StartingIn(500).Every(100);
            }, TrickleDown.TrickleDown);
            // Pauses and forgets the schedule; with nothing scheduled it does nothing.
            void Stop() { repeat?.Pause(); repeat = null; }
            btn.RegisterCallback<PointerUpEvent>(_ => Stop(), TrickleDown.TrickleDown);
            // Also stops the repeat when the button loses pointer capture without a pointer-up.
            btn.RegisterCallback<PointerCaptureOutEvent>(_ => Stop());
        }

        /// <summary>
        /// Lets UXML create this element through the parameterless constructor.
        /// </summary>
        public new class UxmlFactory : UxmlFactory<Vector3FieldElement> { }
    }
}
