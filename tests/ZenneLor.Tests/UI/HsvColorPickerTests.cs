/*
 * Tests the HSV colour picker as a user drives it: typed hex, committed with Return or by leaving
 * the field, and a row of saved swatches. Each test gets a new picker attached to a UI host. Every
 * `ColorChanged` event is recorded in `_raised`, so tests can check whether a change was raised
 * and with which colour.
 */
using UnityEngine.UIElements;
using UnityEngine.UIElements.StandIn;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.UI.Components;
using Xunit;

namespace ZenneLor.Tests.UI;

public class HsvColorPickerTests
{
    const string HexField = "garvolin-hsv-hex";

    readonly HsvColorPicker _picker = UiHost.Attach(new HsvColorPicker());
    /// <summary>
    /// Every colour raised by `ColorChanged`, in order.
    /// </summary>
    readonly List<Rgba> _raised = new();

    public HsvColorPickerTests() => _picker.ColorChanged += _raised.Add;

    string Hex => _picker.Q<TextField>(HexField).value;

    void TypeHex(string hex)
    {
        // The typed text takes effect only once Return is pressed.
        ScreenText.Type(_picker, HexField, hex);
        ScreenText.PressKey(_picker, UnityEngine.KeyCode.Return);
    }

    [Fact]
    public void A_colour_set_shows_its_hex_without_raising_a_change()
    {
        // Setting the colour from code updates the hex field without raising an event.
        _picker.SetColor(new Rgba(0x3F / 255f, 0x1C / 255f, 0x77 / 255f, 1f));

        Assert.Equal("3F1C77", Hex);
        Assert.Empty(_raised);
    }

    [Fact]
    public void A_typed_hex_becomes_the_colour_and_stays_it_when_the_field_is_left()
    {
        TypeHex("#3F1C77");
        // Leaving the field applies the hex a second time, so every raised colour must be the same
        // one.
        ScreenText.Click(_picker, "garvolin-hsv-alpha");   // leaving the hex field applies it again

        Assert.NotEmpty(_raised);
        Assert.All(_raised, colour =>
        {
            Assert.Equal(0x3F / 255f, colour.R, 4);
            Assert.Equal(0x1C / 255f, colour.G, 4);
            Assert.Equal(0x77 / 255f, colour.B, 4);
        });
        Assert.Equal("3F1C77", Hex);
    }

    [Fact]
    public void A_malformed_hex_is_refused_and_the_field_shows_the_colour_again()
    {
        _picker.SetColor(new Rgba(0f, 0f, 1f, 1f));

        // "G" is not a hex digit, so the input is refused and the field goes back to the current
        // blue.
        TypeHex("GG0000");

        Assert.Empty(_raised);
        Assert.Equal("0000FF", Hex);
        Assert.Equal(1f, _picker.CurrentColor.B, 4);
    }

    [Fact]
    public void A_colour_added_to_a_full_saved_row_replaces_the_oldest_and_the_edited_swatch_stays_the_edited_one()
    {
        // The saved row holds 2 colours.
        _picker.MaxSavedColors = 2;
        List<Button> Swatches() => _picker.Query<Button>(className: "garvolin-hsv-saved-swatch").ToList();
        // Clicks an element by its 1-based position in the picker's screen lines.
        void Press(VisualElement e) => ScreenText.Click(_picker, (ScreenText.Lines(_picker).IndexOf(e) + 1).ToString());
        foreach (string hex in new[] { "FF0000", "00FF00" })
        {
            TypeHex(hex);
            Press(_picker.Q<Button>(className: "garvolin-hsv-saved-add-btn"));
        }
        Press(Swatches()[1]); // edits the green one
        TypeHex("0000FF");
        // The row is full with red and green, so adding blue drops the oldest, red, and leaves
        // green then blue.
        Press(_picker.Q<Button>(className: "garvolin-hsv-saved-add-btn"));

        // The green swatch stays the one being edited, so it turns yellow and the row reads
        // yellow, blue.
        TypeHex("FFFF00"); // the edited green one becomes yellow
        Assert.Equal(new[] { new UnityEngine.Color(1f, 1f, 0f), new UnityEngine.Color(0f, 0f, 1f) }, Swatches().Select(b => b.style.backgroundColor.value));
    }
}
