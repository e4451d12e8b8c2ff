using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Splits a secondary layer into the fabric it was made over, drawn as
/// greyscale, and the colour left over, as a tint to multiply it by.
/// </summary>
/// <remarks>
/// The greyscale is the layer's luminance scaled so the bulk of the fabric
/// reaches the knee; anything brighter is carried by a soft curve toward
/// white, so details lighter than the fabric survive. The tint is the
/// layer's colour divided by that greyscale, scaled back to white if it went
/// above it.
/// </remarks>
public sealed class TintConversion
{
    /// <summary>The greyscale, straight alpha like the pixels it came from.</summary>
    public byte[] Grey { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>The tone the layer was drawn over, brightest component at most one.</summary>
    public VelvoVo.ZenneLor.Contracts.Equipment.Rgba Tint { get; init; }

    /// <summary>
    /// How differently directed the pixels' hues were from one another, zero the
    /// same hue throughout, up to one for hues spread round the circle.
    /// </summary>
    public float Spread { get; init; }
    public bool IsMultiColour => Spread > Tinting.MultiColourLimit;
    public bool ByRegion { get; init; }
}

public static class Tinting
{
    /// <summary>
    /// Appended to a layer texture's name when it becomes the one with the
    /// fabric as greyscale and the colour left over as its tint.
    /// </summary>
    public const string GreySuffix = "_Grey";

    /// <summary>
    /// Where the bulk of the fabric is taken to be: the luminance this
    /// fraction of its pixels don't exceed, so detail over the fabric
    /// doesn't set the scale for the rest.
    /// </summary>
    public const float BulkPercentile = 0.9f;

    /// <summary>
    /// Where the greyscale stops being linear. Above the knee values are
    /// carried by a soft curve that approaches the ceiling.
    /// </summary>
    public const float Knee = 0.85f;
    public const float Ceiling = 1f;

    /// <summary>
    /// How differently directed the hues may be, the same hue everywhere
    /// scoring none, before a layer counts as more than one colour.
    /// </summary>
    public const float MultiColourLimit = 0.35f;

    public static TintConversion Convert(byte[] rgba, int width, int height)
        => Convert(rgba, width, height, null, false);

    /// <summary>
    /// The tint is the colour the fabric's bulk was coloured. With a region,
    /// only the pixels inside it decide the scale and the tint, and with
    /// <b>fillOutside</b> the greyscale outside it is filled from its edge.
    /// </summary>
    public static TintConversion Convert(byte[] rgba, int width, int height, bool[] region, bool fillOutside)
    {
        int count = width * height;
        if (rgba == null || count <= 0 || rgba.Length < count * 4)
            throw new ArgumentException("The pixels don't fill the size given.");
        if (region != null && region.Length != count)
            throw new ArgumentException("The region isn't the texture's size.");

        var luminance = new float[count];
        var used = new List<int>();
        for (int i = 0; i < count; i++)
        {
            float r = rgba[i * 4 + 0] / 255f;
            float g = rgba[i * 4 + 1] / 255f;
            float b = rgba[i * 4 + 2] / 255f;
            float a = rgba[i * 4 + 3] / 255f;
            luminance[i] = 0.2126f * r + 0.7152f * g + 0.0722f * b;

            // Nearly transparent or nearly black pixels hold a colour too small to divide by.
            if (a > 0.01f && luminance[i] > 0.02f && (region == null || region[i]))
                used.Add(i);
        }

        // Nothing usable under the region, the whole region then.
        if (used.Count == 0 && region != null)
            used = Enumerable.Range(0, count).Where(i => region[i]).ToList();

        if (used.Count == 0)
            used = Enumerable.Range(0, count).ToList();

        var sorted = used.Select(i => luminance[i]).OrderBy(v => v).ToArray();
        float luminanceScale = Math.Max(sorted[(int)(BulkPercentile * (sorted.Length - 1))], 1e-3f);
        float toKnee = Knee / luminanceScale;

        var greyValues = new float[count];
        for (int i = 0; i < count; i++)
            greyValues[i] = SoftKnee(luminance[i] * toKnee);

        if (fillOutside && region != null)
            FillOutside(greyValues, region, width, height,
                        (float)used.Average(i => greyValues[i]));

        var grey = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            byte v = ToByte(greyValues[i]);
            grey[i * 4 + 0] = v;
            grey[i * 4 + 1] = v;
            grey[i * 4 + 2] = v;
            // Alpha as the layer had it.
            grey[i * 4 + 3] = rgba[i * 4 + 3];
        }

        // The tint is the layer's colour summed over the pixels used, divided
        // by the greyscale summed over the same pixels.
        double redLit = 0, greenLit = 0, blueLit = 0, fabric = 0;
        foreach (int i in used)
        {
            redLit += rgba[i * 4] / 255f;
            greenLit += rgba[i * 4 + 1] / 255f;
            blueLit += rgba[i * 4 + 2] / 255f;
            fabric += greyValues[i];
        }
        fabric = Math.Max(fabric, 1e-6);

        float red = (float)(redLit / fabric);
        float green = (float)(greenLit / fabric);
        float blue = (float)(blueLit / fabric);

        // A tint is a multiplier and never brightens, so one that went above
        // white was scaled back into it, keeping their ratios.
        float brightest = Math.Max(red, Math.Max(green, blue));
        if (brightest > 1f) { red /= brightest; green /= brightest; blue /= brightest; }

        return new TintConversion
        {
            Grey = grey, Width = width, Height = height,
            Tint = new Rgba(red, green, blue, 1),
            Spread = HueSpread(rgba, used),
            ByRegion = region != null
        };
    }

    /// <summary>
    /// Fills the texture back out from the region, so a linear filter has the
    /// fabric's tone to run into at the edge. Pixels beyond the reach of the
    /// fill take the average.
    /// </summary>
    private static void FillOutside(float[] values, bool[] region, int width, int height, float average)
    {
        int count = width * height;
        int reach = Math.Max(8, Math.Max(width, height) / 64);

        var distance = new int[count];
        var queue = new int[count];
        int head = 0, tail = 0;

        for (int i = 0; i < count; i++)
        {
            distance[i] = region[i] ? 0 : -1;
            if (region[i]) queue[tail++] = i;
        }

        void Carry(int from, int to)
        {
            if (distance[to] >= 0) return;
            distance[to] = distance[from] + 1;
            values[to] = values[from];
            queue[tail++] = to;
        }

        while (head < tail)
        {
            int here = queue[head++];
            if (distance[here] >= reach) continue;
            int x = here % width, y = here / width;
            if (x > 0) Carry(here, here - 1);
            if (x < width - 1) Carry(here, here + 1);
            if (y > 0) Carry(here, here - width);
            if (y < height - 1) Carry(here, here + width);
        }

        for (int i = 0; i < count; i++)
            if (distance[i] < 0) values[i] = average;
    }

    /// <summary>
    /// A colour in the greyscale multiplied by the tint.
    /// </summary>
    public static Rgba Tinted(Rgba colour, Rgba tint)
        => new Rgba(colour.R * tint.R, colour.G * tint.G, colour.B * tint.B, colour.A);

    /// <summary>
    /// The greyscale a colour reads as under a tint: each channel divided by the
    /// tint's and clamped to 0 to 1, left as it is where the tint's channel is near zero.
    /// </summary>
    public static Rgba Untinted(Rgba colour, Rgba tint)
        => new Rgba(Divide(colour.R, tint.R), Divide(colour.G, tint.G), Divide(colour.B, tint.B), colour.A);

    public static string Hex(Rgba colour)
        => "#" + ToByte(colour.R).ToString("X2") + ToByte(colour.G).ToString("X2") + ToByte(colour.B).ToString("X2");

    /// <summary>
    /// Whether the path names a layer texture saved with its fabric as greyscale.
    /// </summary>
    public static bool IsGreyName(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;

        // The path separator is often a backslash, so Path would keep it whole.
        // The final slash counts too, or a directory named with an extension
        // takes the file's name with it.
        string name = path.Replace('\\', '/');
        name = name.Substring(name.LastIndexOf('/') + 1);
        int extension = name.LastIndexOf('.');
        string stem = extension > 0 ? name.Substring(0, extension) : name;
        return stem.EndsWith(GreySuffix, StringComparison.Ordinal);
    }

    /// <summary>the bulk tone <b>value</b> until it reaches the knee, then flattens off at the ceiling</summary>
    private static float SoftKnee(float value)
    {
        if (value <= Knee) return value;
        // the same slope where the two meet, the ceiling just out of reach of any value
        float width = Ceiling - Knee;
        return Knee + width * (1f - (float)Math.Exp(-(value - Knee) / width));
    }

    /// <summary>
    /// One minus the length of the pixels' hue vectors, taken on a hue's
    /// circle and weighted by saturation and value. One hue throughout scores
    /// none; hues pointing opposite ways cancel and score up to one.
    /// </summary>
    private static float HueSpread(byte[] rgba, List<int> used)
    {
        double vectorX = 0, vectorY = 0, weight = 0;
        foreach (int i in used)
        {
            RgbToHsv(rgba[i * 4] / 255f, rgba[i * 4 + 1] / 255f, rgba[i * 4 + 2] / 255f,
                     out float hue, out float saturation, out float value);

            // A hue in a near grey doesn't say anything about the tone.
            if (saturation < 0.15f || value < 0.10f) continue;

            double w = saturation * value;
            double angle = hue * 2 * Math.PI;
            vectorX += Math.Cos(angle) * w;
            vectorY += Math.Sin(angle) * w;
            weight += w;
        }

        if (weight < 1e-6) return 0;
        return 1f - (float)(Math.Sqrt(vectorX * vectorX + vectorY * vectorY) / weight);
    }

    private static void RgbToHsv(float r, float g, float b, out float hue, out float saturation, out float value)
    {
        float max = Math.Max(r, Math.Max(g, b));
        float min = Math.Min(r, Math.Min(g, b));
        float chroma = max - min;

        value = max;
        saturation = max > 0 ? chroma / max : 0;

        if (chroma <= 0) { hue = 0; return; }

        float h;
        if (max == r) h = (g - b) / chroma;
        else if (max == g) h = 2 + (b - r) / chroma;
        else h = 4 + (r - g) / chroma;

        hue = h / 6f;
        if (hue < 0) hue += 1;
    }

    private static float Divide(float value, float by)
        => by > 1e-4f ? Math.Min(1f, Math.Max(0f, value / by)) : value;

    private static byte ToByte(float value)
        => (byte)Math.Round(Math.Min(1f, Math.Max(0f, value)) * 255f);
}
