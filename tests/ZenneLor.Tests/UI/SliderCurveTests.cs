/*
 * Checks how slider travel from 0 to 1 maps to values: MultiplierSliderCurve through its ladder of
 * points with 1 in the middle, GeometricSliderCurve between low and high with the geometric mean
 * in the middle and clamping outside, and ToTravel as the inverse of ToValue. The last test drives
 * a StepperSliderElement on the geometric curve.
 */
using UnityEngine.UIElements;
using UnityEngine.UIElements.StandIn;
using VelvoVo.ZenneLor.UI.Components;
using Xunit;

namespace ZenneLor.Tests.UI;

public class SliderCurveTests
{
    // The scene builder's scale curve and head-height curve.
    static readonly MultiplierSliderCurve Scale = new(low: 0.1f, quarter: 0.5f, threeQuarter: 1.4142135f, high: 2.0f);
    /// <summary>
    /// The middle of this curve is sqrt(50 × 200) = 100.
    /// </summary>
    static readonly GeometricSliderCurve HeadHeight = new(50f, 200f);

    [Fact]
    public void The_multiplier_curve_puts_one_in_the_middle_and_its_ladder_at_the_ends_and_quarters()
    {
        Assert.Equal(0.1f, Scale.ToValue(0f), 4);
        Assert.Equal(0.5f, Scale.ToValue(0.25f), 4);
        Assert.Equal(1f, Scale.ToValue(0.5f), 4);
        Assert.Equal(1.4142135f, Scale.ToValue(0.75f), 4);
        Assert.Equal(2f, Scale.ToValue(1f), 4);
    }

    [Fact]
    public void The_geometric_curve_puts_the_geometric_mean_in_the_middle_and_clamps_at_the_ends()
    {
        // A travel below 0 clamps to the low end, and a value above the high end (500) clamps to
        // travel 1.
        Assert.Equal(50f, HeadHeight.ToValue(-0.5f), 3);
        Assert.Equal(100f, HeadHeight.ToValue(0.5f), 3);
        Assert.Equal(200f, HeadHeight.ToValue(1f), 3);
        Assert.Equal(1f, HeadHeight.ToTravel(500f), 5);
    }

    [Fact]
    public void Value_to_travel_inverts_travel_to_value()
    {
        foreach (ISliderCurve curve in new ISliderCurve[] { Scale, HeadHeight })
        {
            // Steps of 0.05 pile up float error, so the round trip is compared to four decimal
            // places.
            for (var travel = 0f; travel <= 1f; travel += 0.05f)
            {
                Assert.Equal(travel, curve.ToTravel(curve.ToValue(travel)), 4);
            }
        }
    }

    [Fact]
    public void A_stepper_on_a_curve_keeps_its_position_in_travel_and_its_value_in_the_callers_units()
    {
        // As the scene builder wires the head-height slider: a 1% step on the geometric curve.
        var stepper = UiHost.Attach(new StepperSliderElement("Head Height") { StepOverride = HeadHeight.StepOf(1.01f) });
        // 100 is the curve's middle, so the slider sits at travel 0.5.
        stepper.SetRangeAndValue(HeadHeight.Low, HeadHeight.High, 100f, HeadHeight);
        var raised = new List<float>();
        stepper.ValueChanged += raised.Add;

        Assert.Equal(0.5f, stepper.Slider.value, 4);

        // StepOf(1.01) makes one step multiply the value by 1.01, so 100 becomes 101.
        stepper.StepUp();
        Assert.Equal(101f, Assert.Single(raised), 2);

        // 400 is above the high end, so it clamps to 200 at travel 1, and the field shows two
        // decimals.
        ScreenText.Type(stepper, "stepper-slider-value", "400");
        Assert.Equal(1f, stepper.Slider.value, 4);
        Assert.Equal(200f, raised[^1], 2);
        Assert.Equal("200.00", stepper.Q<TextField>("stepper-slider-value").value);
    }
}
