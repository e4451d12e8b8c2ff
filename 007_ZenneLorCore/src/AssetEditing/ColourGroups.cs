namespace VelvoVo.ZenneLor.Core.AssetEditing;

using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// Groups a surface's triangles into groups of like colour. This is what the colour-split intent does
/// and what the preview shows: the same grouping under both, so what the designer approved is what is
/// kept.
/// </summary>
public static class ColourGroups
{
    /// <summary>A group is not offered below two, which would not be a split at all.</summary>
    public const int MinGroups = 2;

    /// <summary>More than a handful is a list the designer cannot act on, not a choice.</summary>
    public const int MaxGroups = 8;

    /// <summary>Enough to tell the armour, the fabric and the straps apart on most kit.</summary>
    public const int DefaultGroups = 3;

    /// <summary>How likeness is weighed against closeness, offered to the designer as a scale.</summary>
    public const int MaxSmoothing = 4;

    /// <summary>Middling: a patch big enough to be worth its own square.</summary>
    public const int DefaultSmoothing = 2;

    /// <summary>
    /// How little of the surface a group may be stranded on before it is joined to a neighbour, one
    /// entry for each step of the smoothing scale the designer chooses.
    /// </summary>
    private static readonly double[] PatchShares = { 0.0, 0.001, 0.004, 0.010, 0.025 };

    /// <summary>
    /// The colours a grouping's groups take in the preview: distinct from one another, which is what
    /// lets a designer judge what a group covers.
    /// </summary>
    private static readonly Rgba[] PreviewColours =
    {
        new(0.902f, 0.098f, 0.294f, 1f), // red
        new(0.235f, 0.706f, 0.294f, 1f), // green
        new(0.263f, 0.388f, 0.847f, 1f), // blue
        new(1.000f, 0.882f, 0.098f, 1f), // yellow
        new(0.961f, 0.510f, 0.192f, 1f), // orange
        new(0.569f, 0.118f, 0.706f, 1f), // purple
        new(0.259f, 0.831f, 0.957f, 1f), // cyan
        new(0.941f, 0.196f, 0.902f, 1f), // magenta
    };

    public static Rgba PreviewColourOf(int group)
    {
        int count = PreviewColours.Length;
        return PreviewColours[(group % count + count) % count];
    }

    public static double PatchShareFor(int smoothing) =>
        PatchShares[Math.Max(0, Math.Min(MaxSmoothing, smoothing))];

    /// <summary>How much a step in lightness counts against one in hue or saturation: half.</summary>
    public const double LightnessWeight = 0.5;

    /// <summary>
    /// How many differently seeded clusterings are tried; the one whose points lie closest to their
    /// own medians is kept.
    /// </summary>
    private const int Starts = 4;

    private const int MaxIterations = 60;

    /// <summary>
    /// Passes over the surface joining any group left stranded on too little of it. One is rarely
    /// enough: a join can strand the group that grew beside it.
    /// </summary>
    private const int SmoothingPasses = 6;

    public static ColourGrouping Group(SplitSurface surface, int groups, int smoothing)
    {
        int triangles = surface.TriangleCount;
        if (triangles == 0) return new ColourGrouping(
            Array.Empty<int>(),
            Array.Empty<ColourGroup>());

        groups = Math.Max(1, Math.Min(MaxGroups, groups));

        double[] weights = Weights(surface);
        double[] lab = Weighted(surface.Lab);

        groups = Math.Min(groups, DistinctColours(lab, groups));
        int[] cluster = groups <= 1
            ? new int[triangles]
            : Cluster(lab, weights, groups);

        Smooth(surface, cluster, share: PatchShareFor(smoothing));
        return Summarise(surface, cluster);
    }

    /// <summary>
    /// A copy of the points with the lightness dimension scaled, so that distance along lightness
    /// counts half as much as along hue or saturation.
    /// </summary>
    private static double[] Weighted(double[] lab)
    {
        double[] weighted = new double[lab.Length];
        for (int i = 0; i < lab.Length; i += 3)
        {
            weighted[i] = lab[i] * LightnessWeight;
            weighted[i + 1] = lab[i + 1];
            weighted[i + 2] = lab[i + 2];
        }
        return weighted;
    }

    /// <summary>
    /// Joins one group of a grouping to the group whose colour it is nearest, as the designer asks
    /// where an item splits into too many. Groupings of two or fewer groups are left as they are.
    /// </summary>
    public static ColourGrouping Join(SplitSurface surface, ColourGrouping grouping, int group)
    {
        if (grouping.Groups.Count <= MinGroups || group < 0 || group >= grouping.Groups.Count)
            return grouping;

        double[] lab = LabOf(grouping.Groups[group].Colour);
        int nearest = -1;
        double nearestDistance = double.MaxValue;
        foreach (ColourGroup other in grouping.Groups)
        {
            if (other.Index == group) continue;
            double[] otherLab = LabOf(other.Colour);

            // Weighted exactly as the points being grouped are weighted, or the group is joined to
            // a neighbour its own model would say is further away than another.
            double l = (otherLab[0] - lab[0]) * LightnessWeight;
            double a = otherLab[1] - lab[1];
            double b = otherLab[2] - lab[2];
            double distance = l * l + a * a + b * b;
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = other.Index;
            }
        }

        int[] cluster = grouping.GroupOfTriangle
            .Select(label => label == group ? nearest : label)
            .ToArray();
        return Summarise(surface, cluster);
    }

    /// <summary>A group's representative colour as points in the space the grouping is computed in.</summary>
    internal static double[] LabOf(Rgba colour)
    {
        double[] lab = new double[3];
        SplitSurface.LinearToLab(
            TextureSampler.SrgbUnitToLinear(colour.R),
            TextureSampler.SrgbUnitToLinear(colour.G),
            TextureSampler.SrgbUnitToLinear(colour.B),
            lab, 0);
        return lab;
    }

    /// <summary>
    /// How much each triangle counts for: its area times its opacity, but never less than a
    /// thousandth of the mean triangle's area, so no triangle counts for nothing at all.
    /// </summary>
    private static double[] Weights(SplitSurface surface)
    {
        int triangles = surface.TriangleCount;
        double floor = surface.TotalArea > 0
            ? surface.TotalArea / triangles * 1e-3
            : 1.0;

        double[] weights = new double[triangles];
        for (int i = 0; i < triangles; i++)
            weights[i] = Math.Max(surface.Areas[i] * surface.Opacity[i], floor);
        return weights;
    }

    /// <summary>
    /// The number of distinct colours, capped at what would be decisive.
    ///
    /// Counted in cubes one unit on a side, and stopping as soon as the cap is reached, which is what
    /// keeps this affordable.
    /// </summary>
    private static int DistinctColours(double[] lab, int enough)
    {
        var cubes = new HashSet<(long L, long A, long B)>(MixedKeys.Triples);
        for (int i = 0, n = lab.Length / 3; i < n && cubes.Count < enough; i++)
            cubes.Add((
                (long)Math.Floor(lab[i * 3]),
                (long)Math.Floor(lab[i * 3 + 1]),
                (long)Math.Floor(lab[i * 3 + 2])));

        return Math.Max(1, cubes.Count);
    }

    /// <summary>
    /// Clusters the surface's triangles into groups of like colour.
    ///
    /// Run on the distinct colours rather than on the triangles: triangles in the same colour cube are
    /// pooled into one weighted point, and there are usually many times fewer of those. K-means takes
    /// the pooled weights into account.
    /// </summary>
    private static int[] Cluster(double[] lab, double[] weights, int groups)
    {
        int triangles = weights.Length;
        var colourOfTriangle = new int[triangles];

        var indexOf = new Dictionary<(long L, long A, long B), int>(MixedKeys.Triples);
        var values = new List<double>();
        var totals = new List<double>();
        for (int i = 0; i < triangles; i++)
        {
            var code = (
                (long)Math.Floor(lab[i * 3]),
                (long)Math.Floor(lab[i * 3 + 1]),
                (long)Math.Floor(lab[i * 3 + 2]));

            if (!indexOf.TryGetValue(code, out int colour))
            {
                colour = totals.Count;
                indexOf[code] = colour;
                values.Add(0); values.Add(0); values.Add(0);
                totals.Add(0);
            }
            colourOfTriangle[i] = colour;

            values[colour * 3] += lab[i * 3] * weights[i];
            values[colour * 3 + 1] += lab[i * 3 + 1] * weights[i];
            values[colour * 3 + 2] += lab[i * 3 + 2] * weights[i];
            totals[colour] += weights[i];
        }

        double[] points = new double[totals.Count * 3];
        for (int i = 0; i < totals.Count; i++)
        {
            points[i * 3] = values[i * 3] / totals[i];
            points[i * 3 + 1] = values[i * 3 + 1] / totals[i];
            points[i * 3 + 2] = values[i * 3 + 2] / totals[i];
        }

        double[] colourWeights = totals.ToArray();

        // A different way in each time and the clearest result kept.
        int[] best = null;
        double bestScore = double.MaxValue;
        for (int start = 1; start <= Starts; start++)
        {
            int[] groupOfColour = new int[colourWeights.Length];
            double score = KMeans(
                points, colourWeights, groups,
                new Random(start * 7919),
                groupOfColour);

            if (score < bestScore)
            {
                bestScore = score;
                best = groupOfColour;
            }
        }

        int[] result = new int[triangles];
        for (int i = 0; i < triangles; i++)
            result[i] = best[colourOfTriangle[i]];
        return result;
    }

    /// <summary>
    /// Clusters a weighted set of points, seeded by <see cref="SeedCentres"/>, and returns the
    /// clarity of the result: the weighted sum over points of the squared distance from each point to
    /// its own median. Lower is clearer.
    /// </summary>
    private static double KMeans(
        double[] lab, double[] weights, int groups, Random random, int[] groupOfColour)
    {
        int points = weights.Length;
        double[] centres = SeedCentres(lab, weights, groups, random);
        var distanceSquared = new double[points];

        for (int i = 0; i < points; i++) groupOfColour[i] = -1;

        for (int iteration = 0; iteration < MaxIterations; iteration++)
        {
            int moved = 0;
            for (int i = 0; i < points; i++)
            {
                int closest = 0;
                double closestDistance = double.MaxValue;
                for (int c = 0; c < groups; c++)
                {
                    double d = Distance(lab, i, centres, c);
                    if (d < closestDistance) { closestDistance = d; closest = c; }
                }

                distanceSquared[i] = closestDistance;

                if (groupOfColour[i] != closest) { groupOfColour[i] = closest; moved++; }
            }

            // A stable assignment ends the iteration.
            if (moved == 0 && iteration > 0) break;

            var sums = new double[groups * 3];
            var counts = new double[groups];
            for (int i = 0; i < points; i++)
            {
                int g = groupOfColour[i];
                sums[g * 3] += lab[i * 3] * weights[i];
                sums[g * 3 + 1] += lab[i * 3 + 1] * weights[i];
                sums[g * 3 + 2] += lab[i * 3 + 2] * weights[i];
                counts[g] += weights[i];
            }

            for (int g = 0; g < groups; g++)
            {
                if (counts[g] > 0)
                {
                    centres[g * 3] = sums[g * 3] / counts[g];
                    centres[g * 3 + 1] = sums[g * 3 + 1] / counts[g];
                    centres[g * 3 + 2] = sums[g * 3 + 2] / counts[g];
                }
                else
                {
                    // An emptied median takes the point whose weighted distance from its own median
                    // is greatest, and that point is then counted as served so a second emptied
                    // median does not take it too.
                    int furthest = 0;
                    for (int i = 1; i < points; i++)
                        if (distanceSquared[i] * weights[i] > distanceSquared[furthest] * weights[furthest]) furthest = i;
                    centres[g * 3] = lab[furthest * 3];
                    centres[g * 3 + 1] = lab[furthest * 3 + 1];
                    centres[g * 3 + 2] = lab[furthest * 3 + 2];
                    distanceSquared[furthest] = 0;
                }
            }
        }

        double score = 0;
        for (int i = 0; i < points; i++)
            score += Distance(lab, i, centres, groupOfColour[i]) * weights[i];
        return score;
    }

    /// <summary>
    /// Seeds the medians: the first drawn in proportion to its weight and the rest spread, each next
    /// taken with probability proportional to the weighted squared distance from the medians chosen
    /// so far.
    /// </summary>
    private static double[] SeedCentres(double[] lab, double[] weights, int groups, Random random)
    {
        int points = weights.Length;
        var centres = new double[groups * 3];
        var distanceSquared = new double[points];

        int first = Pick(weights, null, random);
        centres[0] = lab[first * 3]; centres[1] = lab[first * 3 + 1]; centres[2] = lab[first * 3 + 2];
        for (int i = 0; i < points; i++)
            distanceSquared[i] = Distance(lab, i, centres, 0);

        for (int c = 1; c < groups; c++)
        {
            int next = Pick(weights, distanceSquared, random);
            centres[c * 3] = lab[next * 3]; centres[c * 3 + 1] = lab[next * 3 + 1]; centres[c * 3 + 2] = lab[next * 3 + 2];
            for (int i = 0; i < points; i++)
                distanceSquared[i] = Math.Min(distanceSquared[i], Distance(lab, i, centres, c));
        }

        return centres;
    }

    /// <summary>One point, chosen with probability proportional to its weight times its squared distance.</summary>
    private static int Pick(double[] weights, double[] distanceSquared, Random random)
    {
        double total = 0;
        for (int i = 0; i < weights.Length; i++)
            total += weights[i] * (distanceSquared == null ? 1.0 : distanceSquared[i]);

        if (total <= 0) return random.Next(weights.Length);

        double target = random.NextDouble() * total;
        for (int i = 0; i < weights.Length; i++)
        {
            target -= weights[i] * (distanceSquared == null ? 1.0 : distanceSquared[i]);
            if (target <= 0) return i;
        }
        return weights.Length - 1;
    }

    private static double Distance(double[] lab, int point, double[] centres, int centre)
    {
        double l = lab[point * 3] - centres[centre * 3];
        double a = lab[point * 3 + 1] - centres[centre * 3 + 1];
        double b = lab[point * 3 + 2] - centres[centre * 3 + 2];
        return l * l + a * a + b * b;
    }

    private static void Smooth(SplitSurface surface, int[] labels, double share) =>
        Smooth(surface, labels, share, null, 0);

    /// <summary>
    /// Joins any group left stranded on too little of the surface to the group beside it: below the
    /// share the designer chose of the surface's area, or, when texels are given, below a few texels.
    ///
    /// It joins rather than dropping them, so every triangle keeps a group.
    /// </summary>
    internal static void Smooth(
        SplitSurface surface, int[] labels, double share,
        double[] texels, double minTexels, Func<int, int, bool> mayJoin = null)
    {
        double limit = share > 0 && surface.TotalArea > 0
            ? surface.TotalArea * share
            : 0;
        bool byTexels = texels != null && minTexels > 0;
        if (limit <= 0 && !byTexels) return;

        for (int pass = 0; pass < SmoothingPasses; pass++)
        {
            // The stranded patches, smallest first. Recomputed rather than carried over, so a join
            // that grows a patch counts it where it now is.
            var stranded = Patches(surface, labels, texels).Where(patch =>
                    patch.Area < limit || (byTexels && patch.Texels < minTexels))
                .OrderBy(patch => patch.Area)
                .ToList();

            bool changed = false;
            foreach (Patch patch in stranded)
            {
                int own = labels[patch.Triangles[0]];

                // The groups it touches, by the length of boundary each shares with it. A patch with
                // nothing to join against is left where it is.
                var borders = new Dictionary<int, int>();
                foreach (int triangle in patch.Triangles)
                    foreach (int neighbour in surface.NeighboursOf(triangle))
                    {
                        int there = labels[neighbour];
                        if (there == own) continue;

                        // A patch is joined only to a neighbour the caller allows, when it asks.
                        if (mayJoin != null && !mayJoin(own, there)) continue;
                        borders.TryGetValue(there, out int length);
                        borders[there] = length + 1;
                    }
                if (borders.Count == 0) continue;

                // The group sharing the longest boundary takes it; ties go to the lower label.
                int joined = borders
                    .OrderByDescending(pair => pair.Value)
                    .ThenBy(pair => pair.Key)
                    .First().Key;

                foreach (int triangle in patch.Triangles) labels[triangle] = joined;
                changed = true;
            }

            // A pass that joined nothing leaves the next one nothing to do.
            if (!changed) break;
        }
    }

    /// <summary>One contiguous run of a group: its area in their units, and the texels under it when known.</summary>
    private sealed class Patch
    {
        public List<int> Triangles { get; } = new List<int>();
        public double Area { get; set; }
        public double Texels { get; set; }
    }


    /// <summary>
    /// The contiguous runs each group breaks into, ignoring the seams between triangles.
    /// </summary>
    private static List<Patch> Patches(SplitSurface surface, int[] labels, double[] texels)
    {
        int triangles = surface.TriangleCount;
        bool[] done = new bool[triangles];
        var patches = new List<Patch>();

        var queue = new Queue<int>();
        for (int start = 0; start < triangles; start++)
        {
            if (done[start]) continue;

            var patch = new Patch();
            done[start] = true;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                int triangle = queue.Dequeue();
                patch.Triangles.Add(triangle);
                patch.Area += surface.Areas[triangle];
                patch.Texels += texels != null ? texels[triangle] : 0;

                foreach (int neighbour in surface.NeighboursOf(triangle))
                    if (!done[neighbour] && labels[neighbour] == labels[start])
                    {
                        done[neighbour] = true;
                        queue.Enqueue(neighbour);
                    }
            }

            patches.Add(patch);
        }

        return patches;
    }

    /// <summary>
    /// The groups of a finished labelling: how much of the surface each covers and what it is.
    ///
    /// A group's colour is the weighted mean of its triangles' own linear colours, converted back to
    /// sRGB. Labels no triangle carries are left out and the rest renumbered.
    /// </summary>
    private static ColourGrouping Summarise(SplitSurface surface, int[] labels)
    {
        int triangles = surface.TriangleCount;
        int count = labels.Length == 0 ? 0 : labels.Max() + 1;
        var areas = new double[count];
        var sizes = new int[count];
        var sums = new double[count * 3];

        double[] weights = Weights(surface);
        for (int i = 0; i < triangles; i++)
        {
            int g = labels[i];
            areas[g] += surface.Areas[i];
            sizes[g]++;
            sums[g * 3] += surface.Linear[i * 3] * weights[i];
            sums[g * 3 + 1] += surface.Linear[i * 3 + 1] * weights[i];
            sums[g * 3 + 2] += surface.Linear[i * 3 + 2] * weights[i];
        }

        var counted = new double[count];
        for (int i = 0; i < triangles; i++)
            counted[labels[i]] += weights[i];

        // Largest first, because that is the order a designer reasons in.
        List<int> order = Enumerable.Range(0, count)
            .Where(group => sizes[group] > 0)
            .OrderByDescending(group => areas[group])
            .ThenByDescending(group => sizes[group])
            .ThenBy(group => group)
            .ToList();

        var renumbered = new int[count];
        var groups = new List<ColourGroup>(order.Count);
        for (int rank = 0; rank < order.Count; rank++)
        {
            int group = order[rank];
            renumbered[group] = rank;

            double weight = counted[group];
            var colour = new Rgba(
                (float)TextureSampler.ToSrgb(sums[group * 3] / weight),
                (float)TextureSampler.ToSrgb(sums[group * 3 + 1] / weight),
                (float)TextureSampler.ToSrgb(sums[group * 3 + 2] / weight),
                1f);

            double share = surface.TotalArea > 0
                ? areas[group] / surface.TotalArea
                : (double)sizes[group] / triangles;

            groups.Add(new ColourGroup(rank, colour, share, sizes[group]));
        }

        var grouping = new int[triangles];
        for (int i = 0; i < triangles; i++)
            grouping[i] = renumbered[labels[i]];

        return new ColourGrouping(grouping, groups);
    }

    /// <summary>
    /// Re-expresses a view under other groups: each group presented as the pooled colour of its
    /// triangles' own texels, which is what it always is, rather than the colour it was grouped from.
    /// Null when a group has no triangle left.
    /// </summary>
    internal static ColourGrouping Restate(
        SplitSurface surface, int[] labels, IReadOnlyList<ColourGroup> groups)
    {
        int triangles = surface.TriangleCount;
        int count = groups.Count;
        var area = new double[count];
        var size = new int[count];
        var sum = new double[count * 3];
        var counted = new double[count];

        double[] weights = Weights(surface);
        for (int i = 0; i < triangles; i++)
        {
            int g = labels[i];
            area[g] += surface.Areas[i];
            size[g]++;
            counted[g] += weights[i];
            sum[g * 3] += surface.Linear[i * 3] * weights[i];
            sum[g * 3 + 1] += surface.Linear[i * 3 + 1] * weights[i];
            sum[g * 3 + 2] += surface.Linear[i * 3 + 2] * weights[i];
        }

        var result = new List<ColourGroup>(count);
        for (int group = 0; group < count; group++)
        {
            if (size[group] == 0) return null;

            double weight = counted[group];
            var colour = new Rgba(
                (float)TextureSampler.ToSrgb(sum[group * 3] / weight),
                (float)TextureSampler.ToSrgb(sum[group * 3 + 1] / weight),
                (float)TextureSampler.ToSrgb(sum[group * 3 + 2] / weight),
                1f);

            double share = surface.TotalArea > 0
                ? area[group] / surface.TotalArea
                : (double)size[group] / triangles;

            result.Add(new ColourGroup(group, colour, share, size[group]));
        }

        return new ColourGrouping(labels, result);
    }
}
