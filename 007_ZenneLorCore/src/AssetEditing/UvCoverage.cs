/*
 * Marks which texels of a width-by-height mask lie under any UV triangle of a material's coverage.
 * Each six-float triangle is scaled to texel units, and the texel centres in its bounding box are
 * tested with edge functions. Every hit is wrapped or clamped per axis by Mark according to the
 * repeat flags. A running count of examined texels across all triangles is checked against a
 * budget. The result is null when that budget is exceeded, input is missing or too short, or no
 * triangle had finite coordinates.
 */
using System;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>Rasterises a face's UVs into the texels it actually maps onto.
/// UVs can leave the zero-to-one square (and wrap when the material tiles),
/// so every triangle is treated as unbounded plane geometry and clamped or
/// wrapped onto the texture.
/// </summary>
public static class UvCoverage
{
    // Texels examined per output texel before the face is treated as too
    // large to rasterise and null is returned.
    const long WorkLimit = 64;

    public static bool[] Rasterise(MaterialCoverageDto coverage, int width, int height)
    {
        var uvs = coverage?.TriangleUvs;
        if (uvs == null || uvs.Length < 6 || width <= 0 || height <= 0)
        {
            return null;
        }
        var mask = new bool[width * height];
        // For a 256 by 256 mask the budget is 64 × 65,536 = 4,194,304 texels, summed over all
        // triangles' bounding boxes rather than per triangle.
        var budget = WorkLimit * width * height;
        long examined = 0;
        var drawn = false;
        // Trailing floats that do not complete a triangle are ignored.
        for (var c = 0; c + 5 < uvs.Length; c += 6)
        {
            var ax = uvs[c] * (double)width;
            var ay = uvs[c + 1] * (double)height;
            var bx = uvs[c + 2] * (double)width;
            var by = uvs[c + 3] * (double)height;
            var cx = uvs[c + 4] * (double)width;
            var cy = uvs[c + 5] * (double)height;
            if (!(Finite(ax) && Finite(ay) && Finite(bx) && Finite(by) && Finite(cx) && Finite(cy)))
            {
                continue;
            }
            // The box covers every texel whose centre, at index plus 0.5, can fall within the
            // triangle's extent; u from 3.7 to 5.2 gives texels 3 to 5.
            var left = (long)Math.Floor(Math.Min(ax, Math.Min(bx, cx)) - 0.5);
            var right = (long)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx)) - 0.5);
            var top = (long)Math.Floor(Math.Min(ay, Math.Min(by, cy)) - 0.5);
            var bottom = (long)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)) - 0.5);
            examined += (right - left + 1) * (bottom - top + 1);
            if (examined > budget)
            {
                return null;
            }
            // Twice the signed area; its sign gives the winding, so the test below accepts either
            // orientation and counts centres exactly on an edge as inside.
            var area = Edge(ax, ay, bx, by, cx, cy);
            var inside = false;
            if (Math.Abs(area) > 1e-12)
            {
                for (var y = top; y <= bottom; ++y)
                {
                    for (var x = left; x <= right; ++x)
                    {
                        var px = x + 0.5;
                        var py = y + 0.5;
                        var wa = Edge(bx, by, cx, cy, px, py);
                        var wb = Edge(cx, cy, ax, ay, px, py);
                        var wc = Edge(ax, ay, bx, by, px, py);
                        bool covers = area > 0
                            ? wa >= 0 && wb >= 0 && wc >= 0
                            : wa <= 0 && wb <= 0 && wc <= 0;
                        if (!covers)
                        {
                            continue;
                        }
                        Mark(mask, x, y, width, height, coverage);
                        inside = true;
                    }
                }
            }
            if (!inside)
            {
                // A triangle that covers no texel centre still marks the
                // texels under its corners, so no face goes away for being thin.
                Mark(mask, (long)Math.Floor(ax), (long)Math.Floor(ay), width, height, coverage);
                Mark(mask, (long)Math.Floor(bx), (long)Math.Floor(by), width, height, coverage);
                Mark(mask, (long)Math.Floor(cx), (long)Math.Floor(cy), width, height, coverage);
            }
            drawn = true;
        }
        return drawn ? mask : null;
    }

    static double Edge(double ax, double ay, double bx, double by, double px, double py)
    {
        return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
    }

    static void Mark(
        bool[] mask,
        long x,
        long y,
        int width,
        int height,
        MaterialCoverageDto coverage)
    {
        // Out-of-range texels wrap on a repeating axis and clamp to the border otherwise, so a
        // triangle reaching past a non-repeating edge marks the edge texels.
        var column = coverage.RepeatU ? Wrap(x, width) : Clamp(x, width);
        var row = coverage.RepeatV ? Wrap(y, height) : Clamp(y, height);
        mask[row * width + column] = true;
    }

    static int Wrap(long value, int size)
    {
        // The C# remainder keeps the sign of the value, so a negative result is shifted up; -3
        // with size 256 gives 253.
        var wrapped = value % size;
        return (int)(wrapped < 0 ? wrapped + size : wrapped);
    }

    static int Clamp(long value, int size)
    {
        return (int)Math.Max(0, Math.Min(size - 1, value));
    }

    static bool Finite(double value)
    {
        // The 1e9 bound keeps each bounding box's texel count, at most about 4e18, within long
        // range and keeps the long casts valid.
        return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) < 1.0e9;
    }
}
