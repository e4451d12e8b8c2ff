using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Measurements taken from a texture's pixels: whether it is greyscale, how far apart its two
/// main colours are, and how much of it is see-through.
/// </summary>
public sealed class TextureFacts
{
    /// <summary>
    /// The share below which the smaller of the two colour clusters doesn't count as a colour.
    /// </summary>
    public const double MinorShare = 0.05;

    /// <summary>Two colours at least this far apart count as distinct.</summary>
    public const double DistinctColours = 25;

    private const int Samples = 40000;

    /// <summary>Whether the sampled pixels' mean channel spread stays under 0.04.</summary>
    public bool IsGreyscale { get; init; }

    public double ColourDistance { get; init; }

    public bool HasDistinctColours => ColourDistance >= DistinctColours;

    /// <summary>The share of the texture's own pixels that are more see-through than not.
    /// Counted over the region when one is passed, over the whole texture when not.</summary>
    public double SeeThroughShare { get; init; }

    public static TextureFacts Measure(byte[] rgba, bool[]? region)
    {
        var pixels = rgba.Length / 4;
        var total = 0;
        var seeThrough = 0;
        var covered = new List<int>();

        for (var index = 0; index < pixels; index++)
        {
            if (region != null && !region[index])
            {
                continue;
            }

            total++;

            if (rgba[index * 4 + 3] < 128)
            {
                seeThrough++;
            }

            if (rgba[index * 4 + 3] < 3)
            {
                continue; // a transparent pixel's colour isn't seen
            }

            // Too dark to tell a colour apart; skipped only when the whole texture is counted
            if (region == null && Luminance(rgba, index) <= 0.02)
            {
                continue;
            }

            covered.Add(index);
        }

        if (covered.Count == 0)
        {
            return new TextureFacts { IsGreyscale = true, SeeThroughShare = total > 0 ? (double)seeThrough / total : 0 };
        }

        var step = Math.Max(1, covered.Count / Samples);
        var points = new List<double[]>();
        double spread = 0;

        for (var at = 0; at < covered.Count; at += step)
        {
            var index = covered[at];
            var r = rgba[index * 4 + 0];
            var g = rgba[index * 4 + 1];
            var b = rgba[index * 4 + 2];
            spread += (Math.Abs(r - g) + Math.Abs(g - b)) / 255.0;

            // OKLab, with lightness halved so hue and chroma weigh more
            var lab = new double[3];
            SplitSurface.LinearToLab(
                TextureSampler.SrgbUnitToLinear(r / 255.0),
                TextureSampler.SrgbUnitToLinear(g / 255.0),
                TextureSampler.SrgbUnitToLinear(b / 255.0),
                lab, 0);
            lab[0] *= 0.5;
            points.Add(lab);
        }

        return new TextureFacts
        {
            IsGreyscale = spread / points.Count < 0.04,
            ColourDistance = TwoColours(points),
            SeeThroughShare = total > 0 ? (double)seeThrough / total : 0.0,
        };
    }

    // Two-means: the farthest point from the mean, then the farthest point from that, then
    // ten Lloyd steps
    private static double TwoColours(List<double[]> points)
    {
        var mean = new double[3];
        foreach (var point in points)
        {
            for (var channel = 0; channel < 3; channel++)
            {
                mean[channel] += point[channel] / points.Count;
            }
        }

        var first = Farthest(points, mean);
        var second = Farthest(points, first);
        var center = new[] { (double[])first.Clone(), (double[])second.Clone() };
        var counts = new int[2];

        for (var pass = 0; pass < 10; pass++)
        {
            var sums = new double[2, 3];
            counts = new int[2];

            foreach (var point in points)
            {
                var cluster = Distance(point, center[0]) <= Distance(point, center[1]) ? 0 : 1;
                counts[cluster]++;
                for (var channel = 0; channel < 3; channel++)
                {
                    sums[cluster, channel] += point[channel];
                }
            }

            for (var cluster = 0; cluster < 2; cluster++)
            {
                if (counts[cluster] == 0)
                {
                    continue;
                }
                for (var channel = 0; channel < 3; channel++)
                {
                    center[cluster][channel] = sums[cluster, channel] / counts[cluster];
                }
            }
        }

        return (double)Math.Min(counts[0], counts[1]) / points.Count < MinorShare
            ? 0 // One colour: the smaller cluster is too small to be a colour of its own
            : Distance(center[0], center[1]);
    }

    private static double[] Farthest(List<double[]> points, double[] from)
    {
        var best = points[0];
        var bestDistance = -1.0;
        foreach (var point in points)
        {
            var distance = Distance(point, from);
            if (distance > bestDistance)
            {
                best = point;
                bestDistance = distance;
            }
        }
        return best;
    }

    private static double Distance(double[] a, double[] b)
    {
        var dl = a[0] - b[0];
        var da = a[1] - b[1];
        var db = a[2] - b[2];
        return Math.Sqrt(dl * dl + da * da + db * db);
    }

    private static double Luminance(byte[] rgba, int i) =>
        (0.2126 * rgba[i * 4 + 0] + 0.7152 * rgba[i * 4 + 1] + 0.0722 * rgba[i * 4 + 2]) / 255.0;
}

/// <summary>
/// A repack choice for one map: the factor it is scaled down by and whether its see-through
/// channel is dropped.
/// </summary>
public readonly struct RepackChoice
{
    public RepackChoice(int divisor, bool dropSeeThrough)
    {
        Divisor = divisor;
        DropSeeThrough = dropSeeThrough;
    }

    /// <summary>Zero or less keeps the map as it is.</summary>
    public int Divisor { get; }

    /// <summary>Whether the see-through channel is dropped.</summary>
    public bool DropSeeThrough { get; }

    public bool Keeps => Divisor <= 0;
}
