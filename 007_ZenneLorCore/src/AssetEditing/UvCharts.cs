/*
 * Builds a texture layout for a triangle mesh. Face normals drive a greedy choice of projection
 * directions, and each face takes the direction closest to its normal. Small islands are folded
 * into neighbouring large ones, and connected runs of faces sharing a direction become charts.
 * Each chart is projected orthographically onto the plane of its direction, rotated to its
 * smallest bounding rectangle and laid long side along x. All charts are then shelf-packed into
 * one square whose gutter scales with the texture's spacing. The per-face arrays (normals, areas,
 * facing, cornerXy) are shared through these steps, so Unwrap's order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>Unwraps a mesh into planar charts, each projected along one of a
/// small set of directions, and shelf-packs them into one square.
/// </summary>
public static class UvCharts
{
    /// <summary>
    /// Maximum angle between a face normal and its chart's direction. Its cosine, about 0.407, is
    /// the coverage threshold in ChooseDirections and MergeSmallPatches. Half of it, 33 degrees
    /// with cosine about 0.839, bounds which faces are averaged into a new direction.
    /// </summary>
    public const double AngleLimitDegrees = 66.0;

    /// <summary>
    /// Upper bound on the directions ChooseDirections adds; faces still beyond the chart angle
    /// after that keep whichever chosen direction lies closest to their normal.
    /// </summary>
    const int MaxDirections = 96;

    /// <summary>
    /// Only faces of charts with fewer faces than this can move, and only charts with at least this
    /// many faces can receive them.
    /// </summary>
    const int SmallPatch = 6;
    /// <summary>
    /// Each pass recomputes components, so faces that only touched merged faces can join a grown
    /// large chart in the next pass.
    /// </summary>
    const int MergePasses = 2;

    /// <summary>
    /// Shelf width limits tried by PackRows, as multiples of the square root of the total padded
    /// chart area; the one giving the smallest bounding square wins.
    /// </summary>
    static readonly double[] WidthFactors = { 0.80, 0.90, 1.00, 1.10, 1.25, 1.40, 1.60, 2.00 };

    /// <summary>Gutter between charts in texels: padding on both sides plus one.</summary>
    public static int SpacingFor(int textureSize)
    {
        return TextureBaker.PaddingFor(textureSize) * 2 + 1;
    }

    /// <summary>
    /// Expects positions as x, y, z triples and corners as three vertex indices per face; weld is
    /// passed on to SplitSurface.FindNeighbours to build face adjacency. Returns each face's chart
    /// index, six UV floats per face (u, v for each corner) inside the zero-to-one square, and the
    /// chart count.
    /// </summary>
    public static UvLayout Unwrap(
        float[] positions,
        int[] corners,
        int[] weld,
        int textureSize)
    {
        var faces = corners.Length / 3;
        // A mesh with no complete triangle yields an empty layout; corner entries beyond the last
        // multiple of three are ignored.
        if (faces == 0)
        {
            return new UvLayout(Array.Empty<int>(), Array.Empty<float>(), 0);
        }
        var normals = new double[faces * 3];
        var areas = new double[faces];
        FaceNormals(positions, corners, normals, areas);
        var directions = ChooseDirections(normals, areas, out var facing);
        var (start, neighbours) = SplitSurface.FindNeighbours(corners, weld);
        MergeSmallPatches(normals, directions, facing, start, neighbours);
        // Charts are recomputed after merging because reassigned faces change which neighbours
        // share a direction.
        var component = Components(facing, start, neighbours, out var count);
        // Six doubles per face, the chart-local x and y of each corner, filled chart by chart by
        // Project and rewritten in place by Straighten.
        var cornerXy = new double[faces * 6];
        var widths = new double[count];
        var heights = new double[count];
        var members = new List<int>[count];
        for (var i = 0; i < count; ++i)
        {
            members[i] = new List<int>();
        }
        for (var i = 0; i < faces; ++i)
        {
            // Faces are added in index order, so every chart's list is non-empty and starts with
            // its lowest-index face.
            members[component[i]].Add(i);
        }
        for (var i = 0; i < count; ++i)
        {
            var triangles = members[i];
            // Every face in a component has the same facing, so the first triangle's direction
            // stands for the whole chart.
            Project(positions, corners, directions[facing[triangles[0]]], triangles, cornerXy);
            var (width, height) = Straighten(triangles, cornerXy);
            widths[i] = width;
            heights[i] = height;
        }
        // Charts stay at world scale up to this point, so their relative sizes carry into UV
        // space; only the division by side below normalises them.
        var (x, y, side, spacing) = Pack(widths, heights, textureSize);
        var uvs = new float[faces * 6];
        for (var f = 0; f < faces; ++f)
        {
            var chart = component[f];
            for (var corner = 0; corner < 3; ++corner)
            {
                // Half the spacing centres each chart in its gutter cell; since side is the packed
                // extent plus one spacing, every UV stays inside the zero-to-one square.
                var offsetU = x[chart] + spacing / 2 + cornerXy[f * 6 + corner * 2];
                var offsetV = y[chart] + spacing / 2 + cornerXy[f * 6 + corner * 2 + 1];
                uvs[f * 6 + corner * 2] = (float)(offsetU / side);
                uvs[f * 6 + corner * 2 + 1] = (float)(offsetV / side);
            }
        }
        return new UvLayout(component, uvs, count);
    }

    /// <summary>
    /// The cross product of two edges has length twice the triangle's area. Degenerate faces get
    /// area zero and keep the zero normal the fresh array already holds.
    /// </summary>
    static void FaceNormals(float[] positions, int[] corners, double[] normals, double[] areas)
    {
        for (var f = 0; f < areas.Length; ++f)
        {
            var a = corners[f * 3] * 3;
            var b = corners[f * 3 + 1] * 3;
            var c = corners[f * 3 + 2] * 3;
            double e1x = positions[b] - positions[a];
            double e1y = positions[b + 1] - positions[a + 1];
            double e1z = positions[b + 2] - positions[a + 2];
            double e2x = positions[c] - positions[a];
            double e2y = positions[c + 1] - positions[a + 1];
            double e2z = positions[c + 2] - positions[a + 2];
            var x = e1y * e2z - e1z * e2y;
            var y = e1z * e2x - e1x * e2z;
            var z = e1x * e2y - e1y * e2x;
            var magnitude = Math.Sqrt(x * x + y * y + z * z);
            areas[f] = magnitude / 2;
            if (magnitude > 0)
            {
                normals[f * 3] = x / magnitude;
                normals[f * 3 + 1] = y / magnitude;
                normals[f * 3 + 2] = z / magnitude;
            }
        }
    }

    /// <summary>Greedy set cover: each new direction is the area-weighted mean
    /// normal around the worst-covered face, until every face lies within the
    /// chart angle of some direction.
    /// </summary>
    static List<double[]> ChooseDirections(double[] normals, double[] areas, out int[] facing)
    {
        var faces = areas.Length;
        var cosAngle = Math.Cos(AngleLimitDegrees * Math.PI / 180.0);
        var adjacency = Math.Cos(AngleLimitDegrees * Math.PI / 360.0);
        var directions = new List<double[]>();
        var covered = new double[faces];
        facing = new int[faces];
        for (var i = 0; i < faces; ++i)
        {
            // Below any dot product of unit vectors, so the first direction improves every face,
            // including zero-area faces whose dot is zero.
            covered[i] = -2.0;
        }
        while (directions.Count < MaxDirections)
        {
            var worst = -1;
            for (var i = 0; i < faces; ++i)
            {
                if (areas[i] <= 0)
                {
                    continue;
                }
                // The worst face is the positive-area face least aligned with any direction so
                // far. Ties go to the larger face, so on a fresh mesh the largest face seeds the
                // first direction.
                if (worst < 0 || covered[i] < covered[worst]
                    || (covered[i] == covered[worst] && areas[i] > areas[worst]))
                {
                    worst = i;
                }
            }
            // Stops once even the worst face lies within the chart angle, or when every face has
            // zero area.
            if (worst < 0 || covered[worst] >= cosAngle)
            {
                break;
            }
            double dx = 0, dy = 0, dz = 0;
            for (var i = 0; i < faces; ++i)
            {
                // Averages only faces still uncovered and within half the chart angle of the worst
                // face; the worst face itself always qualifies.
                if (areas[i] <= 0 || covered[i] >= cosAngle || Dot(normals, i, normals, worst) < adjacency)
                {
                    continue;
                }
                dx += normals[i * 3] * areas[i];
                dy += normals[i * 3 + 1] * areas[i];
                dz += normals[i * 3 + 2] * areas[i];
            }
            var magnitude = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var direction = magnitude > 0
                ? new[] { dx / magnitude, dy / magnitude, dz / magnitude }
                : new[] { normals[worst * 3], normals[worst * 3 + 1], normals[worst * 3 + 2] };
            // If the average drifted beyond the chart angle from the worst face, that face's own
            // normal is used instead. This ensures the worst face becomes covered and the loop
            // makes progress.
            if (Dot(direction, 0, normals, worst) < cosAngle)
            {
                direction = new[] { normals[worst * 3], normals[worst * 3 + 1], normals[worst * 3 + 2] };
            }
            directions.Add(direction);
            var index = directions.Count - 1;
            // A face moves to the new direction only if it aligns better than its current one. On
            // a cube the first direction is one side's normal, and the four adjacent sides get a
            // dot of 0, below 0.407. Each of them then needs its own direction, giving six in all.
            for (var i = 0; i < faces; ++i)
            {
                var d = Dot(direction, 0, normals, i);
                if (d > covered[i])
                {
                    covered[i] = d;
                    facing[i] = index;
                }
            }
        }
        // Happens only when all faces have zero area; facing is then all zeros, so index 0 must
        // exist.
        if (directions.Count == 0)
        {
            directions.Add(new[] { 0.0, 0.0, 1.0 });
        }
        return directions;
    }

    /// <summary>Faces of a chart smaller than SmallPatch take over the
    /// direction of a neighbouring large chart, as long as that direction
    /// stays within the chart angle of the face.
    /// </summary>
    static void MergeSmallPatches(
        double[] normals,
        List<double[]> directions,
        int[] facing,
        int[] start,
        int[] neighbours)
    {
        var cosAngle = Math.Cos(AngleLimitDegrees * Math.PI / 180.0);
        for (var pass = 0; pass < MergePasses; ++pass)
        {
            // Sizes come from the components computed at the start of the pass. Faces moved during
            // a pass therefore do not change which charts count as small until the next pass.
            var component = Components(facing, start, neighbours, out var count);
            var size = new int[count];
            foreach (var chart in component)
            {
                ++size[chart];
            }
            var changed = false;
            for (var face = 0; face < facing.Length; ++face)
            {
                if (size[component[face]] >= SmallPatch)
                {
                    continue;
                }
                var best = -1;
                var bestDot = cosAngle;
                // Candidates are neighbours in a large chart with a different direction. The
                // best-aligned one wins if it is within the chart angle, and with >= a later
                // neighbour wins ties.
                for (var k = start[face]; k < start[face + 1]; ++k)
                {
                    var neighbour = neighbours[k];
                    var owner = facing[neighbour];
                    if (owner == facing[face] || size[component[neighbour]] < SmallPatch)
                    {
                        continue;
                    }
                    var alignment = Dot(directions[owner], 0, normals, face);
                    if (alignment >= bestDot)
                    {
                        bestDot = alignment;
                        best = owner;
                    }
                }
                if (best >= 0)
                {
                    facing[face] = best;
                    changed = true;
                }
            }
            if (!changed)
            {
                break;
            }
        }
    }

    /// <summary>Connected components of faces that share a direction.
    /// </summary>
    static int[] Components(int[] facing, int[] start, int[] neighbours, out int count)
    {
        var component = new int[facing.Length];
        var queue = new Queue<int>();
        count = 0;
        for (var i = 0; i < component.Length; ++i)
        {
            component[i] = -1;
        }
        // Breadth-first flood from each unvisited face across neighbours sharing the root's
        // facing. Component numbers follow each component's lowest face index, and count ends as
        // the number of components.
        for (var root = 0; root < component.Length; ++root)
        {
            if (component[root] >= 0)
            {
                continue;
            }
            component[root] = count;
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var face = queue.Dequeue();
                for (var k = start[face]; k < start[face + 1]; ++k)
                {
                    var neighbour = neighbours[k];
                    if (component[neighbour] < 0 && facing[neighbour] == facing[root])
                    {
                        component[neighbour] = count;
                        queue.Enqueue(neighbour);
                    }
                }
            }
            ++count;
        }
        return component;
    }

    /// <summary>Projects one component into plane coordinates, so its extent
    /// can be rotated to the minimum-area rectangle bounding it.
    /// </summary>
    static void Project(
        float[] positions,
        int[] corners,
        double[] direction,
        List<int> triangles,
        double[] cornerXy)
    {
        // The reference axis is x unless the direction lies close to x, so the Gram-Schmidt step
        // below never cancels most of the reference and divides by a tiny magnitude.
        var reference = Math.Abs(direction[0]) < 0.9 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 1, 0 };
        var along = Dot(reference, 0, direction, 0);
        double[] u = { reference[0] - direction[0] * along, reference[1] - direction[1] * along, reference[2] - direction[2] * along };
        var magnitude = Math.Sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
        u[0] /= magnitude;
        u[1] /= magnitude;
        u[2] /= magnitude;
        // v is the direction crossed with u, so u, v and the direction form a right-handed
        // orthonormal basis, given the unit direction ChooseDirections supplies.
        double[] v =
        {
            direction[1] * u[2] - direction[2] * u[1],
            direction[2] * u[0] - direction[0] * u[2],
            direction[0] * u[1] - direction[1] * u[0]
        };
        foreach (var triangle in triangles)
        {
            for (var corner = 0; corner < 3; ++corner)
            {
                var index = corners[triangle * 3 + corner] * 3;
                var x = positions[index];
                var y = positions[index + 1];
                var z = positions[index + 2];
                // Orthographic projection: each corner's coordinates are its dot products with u
                // and v, so in-plane distances keep world units.
                cornerXy[triangle * 6 + corner * 2] = x * u[0] + y * u[1] + z * u[2];
                cornerXy[triangle * 6 + corner * 2 + 1] = x * v[0] + y * v[1] + z * v[2];
            }
        }
    }

    /// <summary>Rotates the projection to the angle with the least bounding
    /// area, then translates it to the origin, returning (width, height) of
    /// that rectangle.
    /// </summary>
    static (double Width, double Height) Straighten(List<int> triangles, double[] cornerXy)
    {
        // The hull holds every extreme corner, so its bounding rectangles equal those of the whole
        // chart.
        var hull = ConvexHull(triangles.SelectMany(t => Enumerable.Range(0, 3).Select(
                            c => (X: cornerXy[t * 6 + c * 2], Y: cornerXy[t * 6 + c * 2 + 1]))).ToList());
        var angle = 0.0;
        var area = double.MaxValue;
        // A minimum-area bounding rectangle has a side along a hull edge, so only hull edge angles
        // are tried. With a single distinct point every edge is skipped and the angle stays zero.
        for (var i = 0; i < hull.Count; ++i)
        {
            var next = hull[(i + 1) % hull.Count];
            var dx = next.X - hull[i].X;
            var dy = next.Y - hull[i].Y;
            if (dx == 0 && dy == 0)
            {
                continue;
            }
            var theta = Math.Atan2(dy, dx);
            var (extentWidth, extentHeight) = Extent(hull, theta);
            if (extentWidth * extentHeight < area)
            {
                area = extentWidth * extentHeight;
                angle = theta;
            }
        }
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var triangle in triangles)
        {
            for (var c = 0; c < 3; ++c)
            {
                var i = triangle * 6 + c * 2;
                // Rotating by minus theta lays the chosen hull edge along the x axis, with the
                // same formula as Extent so the chosen area is reproduced.
                var x = cornerXy[i] * cos + cornerXy[i + 1] * sin;
                var y = -cornerXy[i] * sin + cornerXy[i + 1] * cos;
                cornerXy[i] = x;
                cornerXy[i + 1] = y;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }
        var width = maxX - minX;
        var height = maxY - minY;
        // Long axis along x.
        var transpose = height > width;
        foreach (var triangle in triangles)
        {
            for (var c = 0; c < 3; ++c)
            {
                var i = triangle * 6 + c * 2;
                var x = cornerXy[i] - minX;
                var y = cornerXy[i + 1] - minY;
                cornerXy[i] = transpose ? y : x;
                // (x, y) becomes (y, width - x), a quarter turn rather than a mirror. Triangle
                // winding is kept while the result spans zero to height in x and zero to width in
                // y.
                cornerXy[i + 1] = transpose ? width - x : y;
            }
        }
        return transpose ? (height, width) : (width, height);
    }

    /// <summary>
    /// Axis-aligned size of the points after rotating them by minus angle; Straighten multiplies
    /// the two to compare candidate rectangles.
    /// </summary>
    static (double Width, double Height) Extent(List<(double X, double Y)> points, double angle)
    {
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var point in points)
        {
            var x = point.X * cos + point.Y * sin;
            var y = -point.X * sin + point.Y * cos;
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }
        return (maxX - minX, maxY - minY);
    }

    /// <summary>Andrew's monotone chain: collinear boundary vertices change
    /// nothing about the rectangle and would only slow the search.
    /// </summary>
    static List<(double X, double Y)> ConvexHull(List<(double X, double Y)> points)
    {
        // Distinct drops corners shared between triangles; with fewer than three distinct points
        // the sorted points are returned as they are.
        var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (sorted.Count < 3)
        {
            return sorted;
        }
        var hull = new List<(double X, double Y)>(sorted.Count * 2);
        foreach (var point in sorted)
        {
            // Pops while the last two points and the new one fail to turn counter-clockwise, which
            // also drops collinear points, leaving the lower hull.
            while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(point);
        }
        // floor keeps the finished lower hull from being popped while the upper hull is built from
        // right to left.
        var floor = hull.Count + 1;
        for (var i = sorted.Count - 2; i >= 0; --i)
        {
            while (hull.Count >= floor && Cross(hull[hull.Count - 2], hull[hull.Count - 1], sorted[i]) <= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(sorted[i]);
        }
        // The upper pass ends back at the first sorted point, which already starts the list.
        hull.RemoveAt(hull.Count - 1);
        return hull;
    }

    /// <summary>
    /// Positive when b lies left of the line from origin through a, zero when the three points are
    /// collinear.
    /// </summary>
    static double Cross((double X, double Y) origin, (double X, double Y) a, (double X, double Y) b)
    {
        return (a.X - origin.X) * (b.Y - origin.Y) - (a.Y - origin.Y) * (b.X - origin.X);
    }

    /// <summary>Shelf packing whose gutter is refined a few times so that it
    /// ends up the same fraction of the packed square as the texture's own
    /// spacing is of the texture size.
    /// </summary>
    static (double[] X, double[] Y, double Side, double Spacing) Pack(
        double[] widths,
        double[] heights,
        int textureSize)
    {
        // Target share of the square taken by the gutter, capped at a quarter. For example, if
        // SpacingFor gave 5 on a 256 texture, fraction would be 5/256, about 0.0195.
        var fraction = Math.Min(0.25, (double)SpacingFor(textureSize) / Math.Max(1, textureSize));
        var overall = Math.Max(widths.DefaultIfEmpty(0).Max(), heights.DefaultIfEmpty(0).Max());
        // Zero-sized charts, such as one degenerate face, are widened to a tiny share of the
        // largest chart so each keeps a positive footprint. This writes into the caller's arrays.
        var epsilon = overall > 0 ? overall * 1e-6 : 1e-6;
        for (var i = 0; i < widths.Length; ++i)
        {
            widths[i] = Math.Max(widths[i], epsilon);
            heights[i] = Math.Max(heights[i], epsilon);
        }
        // Tallest first, then widest, so the first chart on each shelf sets that shelf's height.
        var order = Enumerable.Range(0, widths.Length)
            .OrderByDescending(i => heights[i])
            .ThenByDescending(i => widths[i])
            .ToArray();
        var spacing = 0.0;
        (double[] X, double[] Y, double Height) placed = default;
        for (var i = 0; i < 4; ++i)
        {
            placed = PackRows(widths, heights, order, spacing);
            // spacing = fraction × H / (1 - fraction) makes spacing / (H + spacing) equal
            // fraction. With fraction 0.02 and H 100, spacing is about 2.04 and side 102.04. H
            // itself grows with spacing, so the step is repeated before the final pack.
            spacing = fraction * placed.Height / (1 - fraction);
        }
        placed = PackRows(widths, heights, order, spacing);
        // Side adds one spacing beyond the packed extent, leaving half a gutter around the outside
        // once Unwrap shifts each chart by spacing/2.
        return (placed.X, placed.Y, placed.Height + spacing, spacing);
    }

    static (double[] X, double[] Y, double Height) PackRows(
        double[] widths,
        double[] heights,
        int[] order,
        double spacing)
    {
        var area = 0.0;
        var widest = 0.0;
        for (var i = 0; i < widths.Length; ++i)
        {
            // Each chart is charged its size plus one gutter, so the shelf width estimate already
            // allows for spacing.
            area += (widths[i] + spacing) * (heights[i] + spacing);
            widest = Math.Max(widest, widths[i]);
        }
        double[] bestX = null;
        double[] bestY = null;
        var best = double.MaxValue;
        foreach (var factor in WidthFactors)
        {
            // Never narrower than the widest chart, so every chart fits on a shelf by itself.
            var maxWidth = Math.Max(widest, Math.Sqrt(area) * factor);
            var x = new double[widths.Length];
            var y = new double[widths.Length];
            double left = 0, top = 0, shelf = 0, used = 0;
            foreach (var index in order)
            {
                // A new shelf starts only when the current one already holds a chart, so no shelf
                // is left empty even for an oversized chart.
                if (left > 0 && left + widths[index] > maxWidth)
                {
                    top += shelf + spacing;
                    left = shelf = 0;
                }
                x[index] = left;
                y[index] = top;
                used = Math.Max(used, left + widths[index]);
                left += widths[index] + spacing;
                shelf = Math.Max(shelf, heights[index]);
            }
            // The square's side is the larger of used width and total height; the smallest side
            // wins, with earlier factors kept on ties.
            var total = Math.Max(used, top + shelf);
            if (total < best)
            {
                best = total;
                bestX = x;
                bestY = y;
            }
        }
        return (bestX, bestY, best);
    }

    /// <summary>
    /// Dot product of the three-vectors starting at index at × 3 in a and bt × 3 in b; a standalone
    /// vector is passed with index zero.
    /// </summary>
    static double Dot(double[] a, int at, double[] b, int bt)
    {
        return a[at * 3] * b[bt * 3] + a[at * 3 + 1] * b[bt * 3 + 1] + a[at * 3 + 2] * b[bt * 3 + 2];
    }
}
