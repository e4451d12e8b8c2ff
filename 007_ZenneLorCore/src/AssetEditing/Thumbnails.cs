using System;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Thumbnails for materials and decals, made from their own colour as it comes
/// out of the texture.
/// </summary>
public static class Thumbnails
{
    /// <summary>
    /// The margin left around the graphic on each side, as a fraction of the
    /// graphic's larger extent.
    /// </summary>
    public const float Padding = 0.06f;

    /// <summary>
    /// Whether a pixel is part of the graphic. The fade at a decal's soft edge
    /// is not, or the crop has nowhere to go.
    /// </summary>
    private const float Covered = 0.02f;

    /// <summary>
    /// A square thumbnail of <b>size</b> pixels from the graphic rendered over
    /// black and over white. A pixel's coverage is how little it changes between
    /// the two, its colour the one over black. The graphic is cropped to what it
    /// covers, centred and padded.
    /// </summary>
    public static byte[] Compose(byte[] onBlack, byte[] onWhite, int width, int height, int size)
    {
        int count = width * height;
        if (onBlack == null || onWhite == null || onBlack.Length < count * 4 || onWhite.Length < count * 4 || size <= 0)
            return null;

        var colour = new float[count * 3];
        var coverage = new float[count];

        int left = width, right = -1, top = height, bottom = -1;
        for (int i = 0; i < count; i++)
        {
            float invisible = 0f;
            for (int c = 0; c < 3; c++)
            {
                float onBlackChannel = ToLinearTable[onBlack[i * 4 + c]];
                float onWhiteChannel = ToLinearTable[onWhite[i * 4 + c]];
                colour[i * 3 + c] = onBlackChannel;
                invisible += 1f - (onWhiteChannel - onBlackChannel);
            }
            coverage[i] = Math.Max(0f, Math.Min(1f, invisible / 3f));

            if (coverage[i] < Covered) continue;
            int x = i % width;
            int y = i / width;
            left = Math.Min(left, x);
            right = Math.Max(right, x);
            top = Math.Min(top, y);
            bottom = Math.Max(bottom, y);
        }

        if (right < 0) return null;

        // A square the graphic just fits, centred on it, with the padding around it.
        float side = Math.Max(right - left + 1, bottom - top + 1) * (1f + 2 * Padding);
        double centreX = (left + right + 1) / 2.0;
        double centreY = (top + bottom + 1) / 2.0;

        double originX = centreX - side / 2;
        double originY = centreY - side / 2;
        float step = side / size;

        // Each cell averaged over the source pixels it covers, so a minified
        // graphic doesn't go speckled; a cell at most a pixel across takes one
        // sample.
        int footprint = Math.Max(1, (int)Math.Ceiling(step));

        var pixels = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float r = 0, g = 0, b = 0, alpha = 0;
            for (int dy = 0; dy < footprint; dy++)
            for (int dx = 0; dx < footprint; dx++)
            {
                double px = originX + (x + (dx + 0.5) / footprint) * step - 0.5;
                double py = originY + (y + (dy + 0.5) / footprint) * step - 0.5;

                Sample(colour, coverage, width, height, px, py, ref r, ref g, ref b, ref alpha);
            }

            int samples = footprint * footprint;
            alpha /= samples;

            int at = (y * size + x) * 4;
            if (alpha > 0.0001f)
            {
                pixels[at + 0] = ToSrgbByte(r / samples / alpha);
                pixels[at + 1] = ToSrgbByte(g / samples / alpha);
                pixels[at + 2] = ToSrgbByte(b / samples / alpha);
            }
            pixels[at + 3] = (byte)Math.Round(Math.Min(1f, alpha) * 255f);
        }

        return pixels;
    }

    /// <summary>
    /// sRGB, 8 bit to linear, as floats so the filtering below only touches the
    /// texture once.
    /// </summary>
    private static readonly float[] ToLinearTable = BuildLinearTable();

    private static void Sample(float[] premultiplied, float[] alpha, int width, int height,
                               double px, double py, ref float r, ref float g, ref float b, ref float a)
    {
        int left = (int)Math.Floor(px);
        int top = (int)Math.Floor(py);
        float fx = (float)(px - left);
        float fy = (float)(py - top);

        for (int dy = 0; dy < 2; dy++)
        for (int dx = 0; dx < 2; dx++)
        {
            int x = left + dx;
            int y = top + dy;
            if (x < 0 || y < 0 || x >= width || y >= height) continue;

            float weight = (dx == 0 ? 1 - fx : fx) * (dy == 0 ? 1 - fy : fy);
            int index = y * width + x;

            // The colour travels with its coverage, weighted by it, so the
            // fringe away from the shape blends against the colour it shows.
            r += premultiplied[index * 3] * weight;
            g += premultiplied[index * 3 + 1] * weight;
            b += premultiplied[index * 3 + 2] * weight;
            a += alpha[index] * weight;
        }
    }

    private static float[] BuildLinearTable()
    {
        var table = new float[256];
        for (int i = 0; i < 256; i++)
        {
            double srgb = i / 255.0;
            table[i] = (float)(srgb <= 0.04045 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4));
        }
        return table;
    }

    private static byte ToSrgbByte(float linear)
    {
        double clamped = Math.Max(0.0, Math.Min(1.0, linear));
        double srgb = clamped <= 0.0031308 ? clamped * 12.92 : 1.055 * Math.Pow(clamped, 1.0 / 2.4) - 0.055;
        return (byte)Math.Round(srgb * 255.0);
    }
}
