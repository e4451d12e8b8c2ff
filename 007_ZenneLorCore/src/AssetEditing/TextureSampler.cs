using System;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Reads a texture's pixels by UV, with the texture's scale, offset and
/// repeat settings applied, filtering linearly between pixels.
/// </summary>
public sealed class TextureSampler
{
    private readonly MeshTextureDto _texture;

    public TextureSampler(MeshTextureDto texture)
    {
        _texture = texture ?? throw new ArgumentNullException(nameof(texture));
        if (texture.Width <= 0 || texture.Height <= 0 || texture.Pixels == null ||
            texture.Pixels.Length < texture.Width * texture.Height * 4)
            throw new ArgumentException($"Texture '{texture.Name}' has no pixels to read.", nameof(texture));
    }

    /// <summary>The stored <b>stored</b> value (0 to 255) in linear light, from 0 to 1.</summary>
    public static double ToLinear(double stored)
    {
        if (stored <= 0) return 0;
        if (stored >= 255) return 1;
        int whole = (int)stored;
        double part = stored - whole;
        return SrgbToLinear[whole] + (SrgbToLinear[Math.Min(255, whole + 1)] - SrgbToLinear[whole]) * part;
    }

    /// <summary>Back to the stored colour space, <b>linear</b> from 0 to 1.</summary>
    public static double ToSrgb(double linear)
    {
        if (linear <= 0) return 0;
        if (linear >= 1) return 1;
        return linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1.0 / 2.4) - 0.055;
    }

    /// <summary>sRGB to linear, <b>srgb</b> from 0 to 1.</summary>
    public static double SrgbUnitToLinear(double srgb)
    {
        if (srgb <= 0) return 0;
        return srgb <= 0.04045 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4);
    }

    public MeshTextureDto Texture => _texture;

    /// <summary>
    /// One pixel at <b>(u, v)</b>, both 0 to 1, filled into <b>rgba</b> as 0 to 255
    /// straight alpha, interpolated linearly between pixels.
    /// </summary>
    public void Sample(double u, double v, double[] rgba)
    {
        int width = _texture.Width;
        int height = _texture.Height;

        double x = (u * _texture.ScaleU + _texture.OffsetU) * width - 0.5;
        double y = (v * _texture.ScaleV + _texture.OffsetV) * height - 0.5;

        double xFloor = Math.Floor(x);
        double yFloor = Math.Floor(y);
        double fx = x - xFloor;
        double fy = y - yFloor;

        int x0 = Wrap((long)xFloor, width, _texture.RepeatU);
        int x1 = Wrap((long)xFloor + 1, width, _texture.RepeatU);
        int y0 = Wrap((long)yFloor, height, _texture.RepeatV);
        int y1 = Wrap((long)yFloor + 1, height, _texture.RepeatV);

        byte[] pixels = _texture.Pixels;
        int i00 = (y0 * width + x0) * 4;
        int i10 = (y0 * width + x1) * 4;
        int i01 = (y1 * width + x0) * 4;
        int i11 = (y1 * width + x1) * 4;

        for (int c = 0; c < 4; c++)
        {
            double top = pixels[i00 + c] + (pixels[i10 + c] - pixels[i00 + c]) * fx;
            double bottom = pixels[i01 + c] + (pixels[i11 + c] - pixels[i01 + c]) * fx;
            rgba[c] = top + (bottom - top) * fy;
        }
    }

    private static int Wrap(long index, int size, bool repeat)
    {
        if (repeat)
        {
            long folded = index % size;
            return (int)(folded < 0 ? folded + size : folded);
        }
        return (int)Math.Max(0, Math.Min(size - 1, index));
    }

    private static readonly double[] SrgbToLinear = BuildSrgbTable();

    private static double[] BuildSrgbTable()
    {
        var table = new double[256];
        for (int k = 0; k < 256; k++) table[k] = SrgbUnitToLinear(k / 255.0);
        return table;
    }
}
