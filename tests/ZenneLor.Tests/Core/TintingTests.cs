/*
 * Converts a uniform 4x4 RGBA image of one red through Tinting.Convert and checks the greyscale
 * and tint it splits into.
 */
using VelvoVo.ZenneLor.Core.AssetEditing;
using Xunit;

namespace ZenneLor.Tests.Core;

public class TintingTests
{
    [Fact]
    public void The_bulk_of_the_fabric_becomes_the_knee_of_the_greyscale_and_its_colour_the_tint()
    {
        byte[] red = Enumerable.Repeat(new byte[] { 200, 40, 40, 255 }, 16).SelectMany(pixel => pixel).ToArray();

        TintConversion conversion = Tinting.Convert(red, 4, 4);

        // 0.85 × 255 = 216.75, so either rounding direction passes.
        Assert.InRange(conversion.Grey[0], 216, 217); // the knee, 0.85
        Assert.Equal(200 / 255f / Tinting.Knee, conversion.Tint.R, 3);
    }
}
