using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Edits which triangles belong to each group.
    ///
    /// Mixed pixels in the boundary band are split exactly where the class preference can change.
    /// Each edited vertex remembers the weighted source vertices it was created from, so positions,
    /// UVs, colours and every other per-vertex stream are recalculated from the original parts
    /// instead of being copied from an arbitrary triangle.
    /// </summary>
    public static class ColourCut
    {
        /// <summary>The finest split that can be made, expressed as texel width.</summary>
        public const double FinestEdgeTexels = 3.0;

        /// <summary>Pieces smaller than this, in texels, are smoothed into a neighbour.</summary>
        public const double MinPieceTexels = 16.0;

        /// <summary>The fewest triangles refinement may add, however small the mesh.</summary>
        public const int MinAddedTriangles = 2_000;

        /// <summary>
        /// ΔE76. Colours closer together than this are treated as one class, so a tartan does not
        /// produce a polygon for every thread crossing.
        /// </summary>
        public const double SimilarColours = 18.0;

        const int MaxLevels = 10;
        const int FreeRings = 2;

        /// <summary>
        /// How far, in texels, a vertex's colour is read inside the shape from its edge, and at
        /// most this share of the way towards the inside.
        /// </summary>
        const double InwardTexels = 2.5;
        const double InwardShare = 0.4;
        const double PinMargin = 1.0;
        const double TieBreak = 1e-7;

        /// <summary>The most places a side is sampled at when its crossing is searched for.</summary>
        const int MaxSideSamples = 64;

        /// <summary>The most texels one triangle may have scanned.</summary>
        const long MaxScannedTexels = 262_144;
        const double Degenerate = 1e-12;
        const double NoWeight = 1e-9;

        /// <summary>Returns null when colour cannot be mapped to this mesh.</summary>
        public static CutSurface Cut(SplitSurface surface, ColourGrouping grouping, int smoothing)
        {
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            if (grouping == null) throw new ArgumentNullException(nameof(grouping));
            if (grouping.GroupOfTriangle.Length != surface.TriangleCount)
                throw new ArgumentException("The groups are of another mesh.", nameof(grouping));

            return Cutter.Start(surface, grouping)?.Run(smoothing) ?? Uncut(surface, grouping);
        }

        /// <summary>A cut with no extra triangles.</summary>
        public static CutSurface Uncut(SplitSurface surface, ColourGrouping grouping) =>
            new CutSurface(surface, grouping, surface.Surface.Positions.Length / 3, null, null);

        /// <summary>
        /// Which sources one vertex is made from and how much each takes part, kept exactly.
        /// </summary>
        readonly struct Recipe : IEquatable<Recipe>
        {
            public readonly int Count;
            public readonly int Source0;
            public readonly double Weight0;
            public readonly int Source1;
            public readonly double Weight1;
            public readonly int Source2;
            public readonly double Weight2;

            public Recipe(int count, int source0, double weight0, int source1, double weight1,
                int source2, double weight2)
            {
                Count = count;
                Source0 = source0;
                Weight0 = weight0;
                Source1 = source1;
                Weight1 = weight1;
                Source2 = source2;
                Weight2 = weight2;
            }

            public bool Equals(Recipe other) =>
                Count == other.Count
                && Source0 == other.Source0 && Source1 == other.Source1 && Source2 == other.Source2
                && Weight0.Equals(other.Weight0) && Weight1.Equals(other.Weight1) &&
                Weight2.Equals(other.Weight2);

            public override bool Equals(object other) => other is Recipe recipe && Equals(recipe);

            /// <summary>Sources can be large, so this is mixed instead of used directly.</summary>
            public override int GetHashCode()
            {
                ulong hash = unchecked((uint)Source0 * 0x9E3779B97F4A7C15ul);
                hash = unchecked((hash ^ (uint)Source1) * 0xC2B2AE3D27D4EB4Ful);
                hash = unchecked((hash ^ (uint)Source2) * 0x165667B19E3779F9ul);
                hash = unchecked((hash ^ (ulong)BitConverter.DoubleToInt64Bits(Weight0)) * 0x9E3779B97F4A7C15ul);
                hash = unchecked((hash ^ (ulong)BitConverter.DoubleToInt64Bits(Weight1)) * 0xC2B2AE3D27D4EB4Ful);
                hash = unchecked((hash ^ (ulong)BitConverter.DoubleToInt64Bits(Weight2)) * 0x165667B19E3779F9ul);
                hash ^= hash >> 33; hash = unchecked(hash * 0xFF51AFD7ED558CCDul); hash ^= hash >> 33;
                return unchecked((int)hash) ^ unchecked((int)(hash >> 32));
            }
        }

        /// <summary>One triangle of the workpiece with each class settled the way a pixel would decide it.</summary>
        struct Fine
        {
            public int A, B, C;

            /// <summary>The group painted over the source triangle.</summary>
            public int Group;

            /// <summary>Decided once it is small enough or one class everywhere.</summary>
            public bool Settled;

            public Fine(int a, int b, int c, int group)
            {
                A = a;
                B = b;
                C = c;
                Group = group;
                Settled = false;
            }
        }

        /// <summary>A corner of a clipped polygon: its vertex, its place in the source triangle, and the frontiers it lies on.</summary>
        readonly struct Point
        {
            public readonly int Vertex;
            public readonly double B0, B1, B2;

            /// <summary>
            /// The frontiers this point lies on, as <see cref="LineOf"/> keys, or -1.
            /// </summary>
            public readonly int Line0, Line1;

            public Point(int vertex, double b0, double b1, double b2, int line0 = -1, int line1 = -1)
            {
                Vertex = vertex;
                B0 = b0;
                B1 = b1;
                B2 = b2;
                Line0 = line0;
                Line1 = line1;
            }

            public double At(int corner) => corner == 0 ? B0 : corner == 1 ? B1 : B2;

            public bool IsOn(int line) => line >= 0 && (Line0 == line || Line1 == line);

            public static int LineOf(int group, int other) =>
                Math.Min(group, other) * 8 + Math.Max(group, other);
        }

        /// <summary>One colour cut.</summary>
        sealed class Cutter
        {
            const byte Unknown = 255;

            /// <summary>A see-through texel, which no group wins.</summary>
            const byte Unseen = 254;

            readonly SplitSurface _surface;
            readonly MeshSurfaceDto _mesh;
            readonly ColourGrouping _grouping;
            readonly int _groups;

            /// <summary>Vertices that came from the surface, so they have readings of their own.</summary>
            readonly int _originalVertices;

            readonly MeshTextureDto _texture;
            readonly int _width;
            readonly int _height;
            readonly double[] _centres;
            readonly double[] _tint;
            readonly bool[] _band;

            /// <summary>The group each original vertex belongs to outright, or -1.</summary>
            readonly int[] _pinned;

            /// <summary>Both sides of every seam, so a seam is recognised by either of its sides.</summary>
            readonly HashSet<long> _seams;

            readonly byte[] _texelLabels;

            /// <summary>The settled class of each group, when two groups are close enough not to split.</summary>
            readonly int[] _classOf;
            readonly int _classes;
            int _nextPlace;

            readonly double[] _texelScores;
            readonly List<int> _sources = new List<int>();
            readonly List<double> _weights = new List<double>();
            readonly List<int> _places = new List<int>();
            readonly List<double> _texelX = new List<double>();
            readonly List<double> _texelY = new List<double>();
            readonly List<double[]> _scores = new List<double[]>();
            readonly List<double[]> _classScores = new List<double[]>();
            readonly List<int> _madePinned = new List<int>();

            /// <summary>
            /// Where the inside of the shape lies from each vertex and each side on its outer edge.
            /// </summary>
            readonly Dictionary<int, (double, double)> _vertexInwards = new Dictionary<int, (double, double)>();
            readonly Dictionary<long, (double, double)> _edgeInwards =
                new Dictionary<long, (double, double)>(MixedKeys.Instance);

            /// <summary>
            /// Crossings placed on a side of a source triangle: the side's two ends, the two classes,
            /// their score differences at each end, and how far along the side the crossing lies.
            /// </summary>
            readonly Dictionary<int, (int source0, int source1, int group0, int group1, double atSource0, double atSource1, double amount)>
                _crossings = new Dictionary<int, (int, int, int, int, double, double, double)>();

            readonly Dictionary<Recipe, int> _made = new Dictionary<Recipe, int>();
            readonly Dictionary<Recipe, int> _madePlaces = new Dictionary<Recipe, int>();
            readonly int[] _blendSources = new int[3];
            readonly double[] _blendWeights = new double[3];
            readonly double[] _box = new double[4];
            readonly double[] _colour = new double[4];
            readonly double[] _lab = new double[3];

            Cutter(SplitSurface surface, ColourGrouping grouping, double[] centres, int[] classOf, int classes,
                bool[] band, int[] pinned, HashSet<long> seams)
            {
                _surface = surface;
                _mesh = surface.Surface;
                _grouping = grouping;
                _groups = grouping.Groups.Count;
                _originalVertices = _mesh.Positions.Length / 3;
                _texture = surface.MainTexture;
                _width = _texture.Width;
                _height = _texture.Height;
                _band = band;
                _pinned = pinned;
                _seams = seams;

                _texelLabels = new byte[_width * _height];
                _texelScores = new double[_groups];
                for (int i = 0; i < _texelLabels.Length; i++) _texelLabels[i] = Unknown;
                // The tint goes through the same table as the texture.
                _tint = new[]
                {
                    TextureSampler.SrgbUnitToLinear(_mesh.BaseColour.R),
                    TextureSampler.SrgbUnitToLinear(_mesh.BaseColour.G),
                    TextureSampler.SrgbUnitToLinear(_mesh.BaseColour.B)
                };

                _centres = centres;
                _classOf = classOf;
                _classes = classes;

                int[] weld = surface.Weld;
                for (int v = 0; v < _originalVertices; v++)
                {
                    _sources.Add(v);
                    _sources.Add(-1);
                    _sources.Add(-1);
                    _weights.Add(1.0);
                    _weights.Add(0.0);
                    _weights.Add(0.0);
                    _places.Add(weld[v]);
                    AddTexelPlace(_mesh.Uvs[v * 2], _mesh.Uvs[v * 2 + 1]);
                }

                _nextPlace = _originalVertices;
                FindInwards();
            }

            /// <summary>
            /// Records, for each vertex and side on the outer edge of the shape, where the inside
            /// lies, so a vertex there can be read a little way into its own triangles.
            /// </summary>
            void FindInwards()
            {
                int[] corners = _surface.Corners;
                var sideInwards = new Dictionary<long, (double x, double y, int faces)>(
                    corners.Length, MixedKeys.Instance);
                for (int triangle = 0; triangle < _surface.TriangleCount; triangle++)
                {
                    int a = corners[triangle * 3], b = corners[triangle * 3 + 1], c = corners[triangle * 3 + 2];
                    double x = (_texelX[a] + _texelX[b] + _texelX[c]) / 3;
                    double y = (_texelY[a] + _texelY[b] + _texelY[c]) / 3;
                    for (int i = 0; i < 3; i++)
                    {
                        int p = corners[triangle * 3 + i], q = corners[triangle * 3 + (i + 1) % 3];
                        long key = MixedKeys.Pair(Math.Min(p, q), Math.Max(p, q));
                        sideInwards.TryGetValue(key, out var sum);
                        sideInwards[key] = (sum.x + x, sum.y + y, sum.faces + 1);
                    }
                }

                var totals = new Dictionary<int, (double x, double y, int faces)>();
                foreach (var entry in sideInwards)
                {
                    if (entry.Value.faces != 1) continue;
                    _edgeInwards[entry.Key] = (entry.Value.x, entry.Value.y);
                    int p = (int)(entry.Key >> 32), q = (int)entry.Key;
                    foreach (int vertex in new[] { p, q })
                    {
                        totals.TryGetValue(vertex, out var t);
                        totals[vertex] = (t.x + entry.Value.x, t.y + entry.Value.y, t.faces + 1);
                    }
                }

                foreach (var entry in totals)
                    _vertexInwards[entry.Key] = (entry.Value.x / entry.Value.faces, entry.Value.y / entry.Value.faces);
            }

            /// <summary>
            /// Where a vertex's colour is read: moved a little way towards the inside when it lies
            /// on the outer edge of the shape, and its own place otherwise.
            /// </summary>
            (double X, double Y) ReadingPlace(int vertex)
            {
                double x = _texelX[vertex], y = _texelY[vertex];
                int reached = _sources[vertex * 3 + 2] >= 0 ? 3 : _sources[vertex * 3 + 1] >= 0 ? 2 : 1;

                (double X, double Y) inward;
                if (reached == 1)
                {
                    if (!_vertexInwards.TryGetValue(_sources[vertex * 3], out inward)) return (x, y);
                }
                else if (reached == 2)
                {
                    // A vertex made on a side is read inward from that side.
                    if (!_edgeInwards.TryGetValue(
                        MixedKeys.Pair(Math.Min(_sources[vertex * 3], _sources[vertex * 3 + 1]),
                            Math.Max(_sources[vertex * 3], _sources[vertex * 3 + 1])),
                        out inward)) return (x, y);
                }
                else return (x, y);

                double dx = inward.X - x, dy = inward.Y - y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length < NoWeight) return (x, y);
                double target = Math.Min(InwardTexels, length * InwardShare);
                return (x + dx / length * target, y + dy / length * target);
            }

            /// <returns>Each group's Lab centre, with lightness halved, three values a group.</returns>
            static double[] Centres(ColourGrouping grouping)
            {
                int groups = grouping.Groups.Count;
                double[] centres = new double[groups * 3];
                for (int g = 0; g < groups; g++)
                {
                    double[] lab = ColourGroups.LabOf(grouping.Groups[g].Colour);
                    centres[g * 3] = lab[0] * 0.5;
                    centres[g * 3 + 1] = lab[1];
                    centres[g * 3 + 2] = lab[2];
                }

                return centres;
            }

            /// <summary>
            /// Joins groups whose colours are within <see cref="SimilarColours"/> of each other.
            /// </summary>
            static (int[] ClassOf, int Classes) Classes(double[] centres, int groups)
            {
                int[] parent = new int[groups];
                for (int g = 0; g < groups; g++) parent[g] = g;
                int Find(int g)
                {
                    while (parent[g] != g) g = parent[g];
                    return g;
                }

                for (int a = 0; a < groups; a++)
                {
                    for (int b = a + 1; b < groups; b++)
                    {
                        double dl = centres[a * 3] - centres[b * 3];
                        double da = centres[a * 3 + 1] - centres[b * 3 + 1];
                        double db = centres[a * 3 + 2] - centres[b * 3 + 2];
                        if (dl * dl + da * da + db * db >= SimilarColours * SimilarColours) continue;
                        int ra = Find(a), rb = Find(b);
                        parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
                    }
                }

                int[] classOf = new int[groups];
                int[] number = new int[groups];
                int classes = 0;
                for (int g = 0; g < groups; g++) number[g] = -1;
                for (int g = 0; g < groups; g++)
                {
                    int root = Find(g);
                    if (number[root] < 0) number[root] = classes++;
                    classOf[g] = number[root];
                }

                return (classOf, classes);
            }

            /// <summary>Returns null when there are less than two genuine colours or the texture can't be used.</summary>
            public static Cutter Start(SplitSurface surface, ColourGrouping grouping)
            {
                MeshSurfaceDto mesh = surface.Surface;
                MeshTextureDto texture = surface.MainTexture;
                int vertices = mesh.Positions.Length / 3;
                if (texture == null || mesh.Uvs == null || mesh.Uvs.Length < vertices * 2) return null;
                if (grouping.Groups.Count < ColourGroups.MinGroups || surface.TriangleCount == 0) return null;
                if (texture.Width <= 0 || texture.Height <= 0
                    || texture.Pixels == null || texture.Pixels.Length < texture.Width * texture.Height * 4)
                    return null;

                double[] centres = Centres(grouping);
                (int[] classOf, int classes) = Classes(centres, grouping.Groups.Count);
                if (classes < 2) return null;
                int[] groupOf = grouping.GroupOfTriangle;
                int[] weld = surface.Weld;
                int[] corners = surface.Corners;

                // The group each vertex is first painted with, and which welded vertices sit between classes.
                int[] pinned = new int[vertices];
                bool[] shared = new bool[vertices];
                int[] first = new int[vertices];
                for (int v = 0; v < vertices; v++)
                {
                    pinned[v] = -1;
                    first[v] = -1;
                }

                for (int c = 0; c < corners.Length; c++)
                {
                    int v = corners[c];
                    int welded = weld[v];
                    int group = groupOf[c / 3];
                    if (pinned[v] < 0) pinned[v] = group;
                    if (first[welded] < 0) first[welded] = classOf[group];
                    else if (first[welded] != classOf[group]) shared[welded] = true;
                }

                // The band is widened by two rings of triangles around every vertex between classes.
                for (int pass = 0; pass < FreeRings; pass++)
                {
                    bool[] grown = (bool[])shared.Clone();
                    for (int t = 0; t < surface.TriangleCount; t++)
                    {
                        int a = weld[corners[t * 3]], b = weld[corners[t * 3 + 1]], c = weld[corners[t * 3 + 2]];
                        if (!shared[a] && !shared[b] && !shared[c]) continue;
                        grown[a] = grown[b] = grown[c] = true;
                    }

                    shared = grown;
                }

                bool[] band = new bool[surface.TriangleCount];
                bool any = false;
                for (int t = 0; t < surface.TriangleCount; t++)
                {
                    band[t] = shared[weld[corners[t * 3]]] || shared[weld[corners[t * 3 + 1]]]
                        || shared[weld[corners[t * 3 + 2]]];
                    any |= band[t];
                }

                if (!any) return null;

                // Vertices in the band belong to no group outright.
                int[] pinnedPlace = new int[vertices];
                for (int v = 0; v < vertices; v++) pinnedPlace[v] = shared[weld[v]] ? -1 : pinned[v];

                var seams = SeamSides(corners, weld);

                return new Cutter(surface, grouping, centres, classOf, classes, band, pinnedPlace, seams);
            }

            /// <summary>
            /// Sides whose welded ends are also joined by another side with different vertices:
            /// the two faces of a hard edge or a UV seam.
            /// </summary>
            static HashSet<long> SeamSides(int[] corners, int[] weld)
            {
                var firstSideOf = new Dictionary<long, long>(corners.Length, MixedKeys.Instance);
                var seams = new HashSet<long>();
                for (int t = 0; t < corners.Length / 3; t++)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        int p = corners[t * 3 + i], q = corners[t * 3 + (i + 1) % 3];
                        long welded = MixedKeys.Pair(Math.Min(weld[p], weld[q]), Math.Max(weld[p], weld[q]));
                        long sides = MixedKeys.Pair(Math.Min(p, q), Math.Max(p, q));
                        if (!firstSideOf.TryGetValue(welded, out long other)) firstSideOf[welded] = sides;
                        else if (other != sides)
                        {
                            seams.Add(other);
                            seams.Add(sides);
                        }
                    }
                }

                return seams;
            }

            /// <returns>The shape's own triangles with the boundary band's corrected.</returns>
            public CutSurface Run(int smoothing)
            {
                int[] corners = _surface.Corners;
                var fine = new List<Fine>();
                for (int t = 0; t < _surface.TriangleCount; t++)
                {
                    if (!_band[t]) continue;
                    fine.Add(new Fine(corners[t * 3], corners[t * 3 + 1], corners[t * 3 + 2],
                        _grouping.GroupOfTriangle[t]));
                }

                Refine(fine);

                // Where a side lies on a seam, both its ends are made to agree on which class wins.
                foreach (Fine triangle in fine)
                {
                    MeetAtVertexOnSeam(triangle.A, triangle.B);
                    MeetAtVertexOnSeam(triangle.B, triangle.C);
                    MeetAtVertexOnSeam(triangle.C, triangle.A);
                }

                var placed = new List<int>(corners.Length + fine.Count * 3);
                var labels = new List<int>(_surface.TriangleCount + fine.Count);
                for (int t = 0; t < _surface.TriangleCount; t++)
                {
                    if (_band[t]) continue;
                    placed.Add(corners[t * 3]);
                    placed.Add(corners[t * 3 + 1]);
                    placed.Add(corners[t * 3 + 2]);
                    labels.Add(_grouping.GroupOfTriangle[t]);
                }

                foreach (Fine triangle in fine) Clip(triangle, placed, labels);
                MoveCrossings(placed);

                return Finish(placed, labels, smoothing);
            }

            /// <summary>
            /// Halves every triangle that still touches more than one colour, up to the level
            /// where a triangle is a pixel or two wide.
            /// </summary>
            void Refine(List<Fine> fine)
            {
                int limit = Math.Max(MinAddedTriangles, _surface.TriangleCount / 2);
                int added = 0;
                for (int level = 0; level < MaxLevels; level++)
                {
                    // A triangle is settled once it is finer than the finest split allowed or one class throughout.
                    var marked = new HashSet<long>();
                    for (int i = 0; i < fine.Count; i++)
                    {
                        Fine triangle = fine[i];
                        if (triangle.Settled) continue;
                        if (LongestSideTexels(triangle) <= FinestEdgeTexels || !Mixed(triangle))
                        {
                            triangle.Settled = true;
                            fine[i] = triangle;
                            continue;
                        }

                        Mark(marked, triangle.A, triangle.B);
                        Mark(marked, triangle.B, triangle.C);
                        Mark(marked, triangle.C, triangle.A);
                    }

                    if (marked.Count == 0) return;

                    // A triangle with two marked sides has its third marked too, until nothing changes.
                    bool more;
                    do
                    {
                        more = false;
                        foreach (Fine triangle in fine)
                        {
                            if (MarkedSides(marked, triangle) < 2) continue;
                            more |= Mark(marked, triangle.A, triangle.B);
                            more |= Mark(marked, triangle.B, triangle.C);
                            more |= Mark(marked, triangle.C, triangle.A);
                        }
                    } while (more);

                    int count = 0;
                    foreach (Fine triangle in fine) count += MarkedSides(marked, triangle);
                    if (added + count > limit) return;
                    added += count;

                    var next = new List<Fine>(fine.Count + count);
                    foreach (Fine triangle in fine) Halve(triangle, marked, next);
                    fine.Clear();
                    fine.AddRange(next);
                }
            }

            /// <summary>
            /// Marks a side to divide, unless both ends belong to a group outright.
            /// </summary>
            bool Mark(HashSet<long> marked, int p, int q) =>
                (PinnedOf(p) >= 0 && PinnedOf(q) >= 0) ? false : marked.Add(SideKey(p, q));

            /// <summary>How many sides of a triangle are marked.</summary>
            int MarkedSides(HashSet<long> marked, Fine triangle)
            {
                int count = 0;
                if (marked.Contains(SideKey(triangle.A, triangle.B))) count++;
                if (marked.Contains(SideKey(triangle.B, triangle.C))) count++;
                if (marked.Contains(SideKey(triangle.C, triangle.A))) count++;
                return count;
            }

            /// <summary>
            /// Two vertices generated at the same place are the same vertex once the mesh is
            /// welded, so a side is known by its places.
            /// </summary>
            long SideKey(int p, int q)
            {
                int a = _places[p], b = _places[q];
                return MixedKeys.Pair(Math.Min(a, b), Math.Max(a, b));
            }

            /// <summary>Splits a triangle by whichever of its sides are marked.</summary>
            void Halve(Fine triangle, HashSet<long> marked, List<Fine> next)
            {
                int a = triangle.A, b = triangle.B, c = triangle.C, group = triangle.Group;
                bool ab = marked.Contains(SideKey(a, b));
                bool bc = marked.Contains(SideKey(b, c));
                bool ca = marked.Contains(SideKey(c, a));
                int count = (ab ? 1 : 0) + (bc ? 1 : 0) + (ca ? 1 : 0);

                if (count == 0)
                {
                    next.Add(triangle);
                    return;
                }

                if (count == 3)
                {
                    int ab0 = Middle(a, b), bc0 = Middle(b, c), ca0 = Middle(c, a);
                    next.Add(new Fine(a, ab0, ca0, group));
                    next.Add(new Fine(ab0, b, bc0, group));
                    next.Add(new Fine(ca0, bc0, c, group));
                    next.Add(new Fine(ab0, bc0, ca0, group));
                    return;
                }

                // Turns the triangle until AB is its one marked side, or CA its one unmarked side.
                for (int turn = 0; turn < 3; turn++)
                {
                    if ((count == 1 && ab) || (count == 2 && !ca)) break;
                    int vertex = a; a = b; b = c; c = vertex;
                    bool side = ab; ab = bc; bc = ca; ca = side;
                }

                int middle = Middle(a, b);
                if (count == 1)
                {
                    next.Add(new Fine(a, middle, c, group));
                    next.Add(new Fine(middle, b, c, group));
                    return;
                }

                int opposite = Middle(b, c);
                next.Add(new Fine(middle, b, opposite, group));
                if (TexelDistanceSquared(a, opposite) <= TexelDistanceSquared(middle, c))
                {
                    next.Add(new Fine(a, middle, opposite, group));
                    next.Add(new Fine(a, opposite, c, group));
                }
                else
                {
                    next.Add(new Fine(a, middle, c, group));
                    next.Add(new Fine(middle, opposite, c, group));
                }
            }

            /// <returns>The middle of a side, made once however many triangles meet there.</returns>
            int Middle(int p, int q)
            {
                int low = Math.Min(p, q), high = Math.Max(p, q);
                return VertexOf(Blend(low, 0.5, high, 0.5));
            }

            /// <summary>
            /// Whether the triangle's corners, or any texel inside it, go to different classes.
            ///
            /// Every texel inside is tested, not only the corners: a boundary can pass through a
            /// triangle whose corners all agree.
            /// </summary>
            bool Mixed(Fine triangle)
            {
                // Corners of different classes settle it at once.
                int first = -1;
                if (Differs(ref first, ClassLabelOf(triangle.A))
                    || Differs(ref first, ClassLabelOf(triangle.B))
                    || Differs(ref first, ClassLabelOf(triangle.C))) return true;

                double ax = _texelX[triangle.A], ay = _texelY[triangle.A];
                double bx = _texelX[triangle.B], by = _texelY[triangle.B];
                double cx = _texelX[triangle.C], cy = _texelY[triangle.C];
                double area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
                if (Math.Abs(area) < NoWeight) return false;

                long left = (long)Math.Ceiling(Math.Min(ax, Math.Min(bx, cx)));
                long right = (long)Math.Floor(Math.Max(ax, Math.Max(bx, cx)));
                long bottom = (long)Math.Ceiling(Math.Min(ay, Math.Min(by, cy)));
                long top = (long)Math.Floor(Math.Max(ay, Math.Max(by, cy)));
                if (right < left || top < bottom) return false;

                long size = (right - left + 1) * (top - bottom + 1);
                long step = size > MaxScannedTexels ? (long)Math.Ceiling(Math.Sqrt(size / (double)MaxScannedTexels)) : 1;
                for (long row = bottom; row <= top; row += step)
                {
                    for (long column = left; column <= right; column += step)
                    {
                        double w0 = (cx - bx) * (row - by) - (cy - by) * (column - bx);
                        double w1 = (ax - cx) * (row - cy) - (ay - cy) * (column - cx);
                        double w2 = (bx - ax) * (row - ay) - (by - ay) * (column - ax);
                        bool inside = area > 0 ? w0 >= 0 && w1 >= 0 && w2 >= 0 : w0 <= 0 && w1 <= 0 && w2 <= 0;
                        if (!inside) continue;
                        if (Differs(ref first, ClassOfLabel(TexelLabel(column, row)))) return true;
                    }
                }

                return false;
            }

            /// <summary>Records the first class seen and says whether a texel has gone another way.</summary>
            static bool Differs(ref int first, int label)
            {
                if (label >= Unseen) return false;
                if (first < 0)
                {
                    first = label;
                    return false;
                }

                return label != first;
            }

            /// <summary>The settled class a vertex belongs to.</summary>
            int ClassLabelOf(int vertex)
            {
                int pinned = PinnedOf(vertex);
                return pinned >= 0 ? _classOf[pinned] : Best(ClassScoresOf(vertex));
            }

            int ClassOfLabel(int label) => label < Unseen ? _classOf[label] : label;

            /// <summary>The best score among each class's groups.</summary>
            double[] ClassScoresOf(int vertex)
            {
                double[] memo = _classScores[vertex];
                if (memo != null) return memo;
                double[] scores = ScoresOf(vertex);
                memo = new double[_classes];
                for (int c = 0; c < _classes; c++) memo[c] = double.MinValue;
                for (int g = 0; g < _groups; g++)
                    memo[_classOf[g]] = Math.Max(memo[_classOf[g]], scores[g]);
                _classScores[vertex] = memo;
                return memo;
            }

            /// <summary>
            /// The group a vertex belongs to outright, or -1.
            /// </summary>
            int PinnedOf(int vertex) => vertex >= _originalVertices
                ? _madePinned[vertex - _originalVertices]
                : _pinned[vertex];

            /// <summary>The longest side of a triangle, as width.</summary>
            double LongestSideTexels(Fine triangle) => Math.Sqrt(Math.Max(
                TexelDistanceSquared(triangle.A, triangle.B),
                Math.Max(TexelDistanceSquared(triangle.B, triangle.C), TexelDistanceSquared(triangle.C, triangle.A))));

            double TexelDistanceSquared(int p, int q)
            {
                double dx = _texelX[q] - _texelX[p];
                double dy = _texelY[q] - _texelY[p];
                return dx * dx + dy * dy;
            }

            /// <summary>Cuts a triangle by every class frontier that crosses it.</summary>
            void Clip(Fine triangle, List<int> corners, List<int> labels)
            {
                int[] vertices = { triangle.A, triangle.B, triangle.C };
                double[][] scores = { ClassScoresOf(triangle.A), ClassScoresOf(triangle.B), ClassScoresOf(triangle.C) };

                // One class wins at all three corners: the triangle is kept whole.
                int everywhere = WinnerEverywhere(scores);
                if (everywhere >= 0)
                {
                    corners.Add(triangle.A);
                    corners.Add(triangle.B);
                    corners.Add(triangle.C);
                    labels.Add(GroupIn(everywhere, triangle, 1.0 / 3, 1.0 / 3, 1.0 / 3));
                    return;
                }

                for (int colourClass = 0; colourClass < _classes; colourClass++)
                {
                    var polygon = new List<Point>
                    {
                        new Point(triangle.A, 1, 0, 0),
                        new Point(triangle.B, 0, 1, 0),
                        new Point(triangle.C, 0, 0, 1)
                    };
                    for (int other = 0; other < _classes && polygon.Count >= 3; other++)
                    {
                        if (other == colourClass) continue;
                        double d0 = scores[0][colourClass] - scores[0][other];
                        double d1 = scores[1][colourClass] - scores[1][other];
                        double d2 = scores[2][colourClass] - scores[2][other];
                        // This class beats the other at every corner, so nothing is clipped.
                        if (d0 >= 0 && d1 >= 0 && d2 >= 0) continue;
                        if (d0 < 0 && d1 < 0 && d2 < 0)
                        {
                            polygon.Clear();
                            break;
                        }
                        polygon = ClipBy(polygon, colourClass, other, d0, d1, d2, vertices, scores);
                    }

                    if (polygon.Count < 3) continue;
                    double sum0 = 0, sum1 = 0;
                    foreach (Point p in polygon)
                    {
                        sum0 += p.B0;
                        sum1 += p.B1;
                    }
                    sum0 /= polygon.Count;
                    sum1 /= polygon.Count;
                    Triangulate(polygon, GroupIn(colourClass, triangle, sum0, sum1, 1 - sum0 - sum1),
                        corners, labels);
                }
            }

            /// <returns>Which group of a class a cut piece should be painted as, by blending its three corners.</returns>
            int GroupIn(int colourClass, Fine triangle, double b0, double b1, double b2)
            {
                if (_classOf[triangle.Group] == colourClass) return triangle.Group;
                double[] a = ScoresOf(triangle.A), b = ScoresOf(triangle.B), c = ScoresOf(triangle.C);
                int best = -1;
                double score = double.MinValue;
                for (int g = 0; g < _groups; g++)
                {
                    if (_classOf[g] != colourClass) continue;
                    double value = a[g] * b0 + b[g] * b1 + c[g] * b2;
                    if (best < 0 || value > score)
                    {
                        best = g;
                        score = value;
                    }
                }

                return best;
            }

            /// <returns>The class that is the best at all three corners, or -1.</returns>
            int WinnerEverywhere(double[][] scores)
            {
                int best = Best(scores[0]);
                for (int corner = 0; corner < 3; corner++)
                {
                    for (int c = 0; c < _classes; c++)
                    {
                        if (c != best && scores[corner][c] >= scores[corner][best]) return -1;
                    }
                }

                return best;
            }

            List<Point> ClipBy(List<Point> polygon, int group, int other, double d0, double d1, double d2,
                int[] vertices, double[][] scores)
            {
                var inside = new List<Point>(polygon.Count + 2);
                for (int i = 0; i < polygon.Count; i++)
                {
                    Point p = polygon[i], q = polygon[(i + 1) % polygon.Count];
                    double dp = p.B0 * d0 + p.B1 * d1 + p.B2 * d2;
                    double dq = q.B0 * d0 + q.B1 * d1 + q.B2 * d2;
                    if (dp >= 0) inside.Add(p);
                    if ((dp >= 0) != (dq >= 0)) inside.Add(Crossing(p, q, dp, dq, group, other, vertices, scores));
                }

                return inside;
            }

            /// <summary>
            /// Where an edge of the polygon crosses a frontier.
            ///
            /// On a side of the source triangle the crossing is placed from the side's two ends,
            /// lower vertex first, so both triangles sharing that side name it alike.
            ///
            /// Where the edge already lies on another frontier, the crossing is where the three
            /// classes meet, if that point is inside the triangle; otherwise it is interpolated
            /// along the edge.
            /// </summary>
            Point Crossing(Point p, Point q, double dp, double dq, int group, int other, int[] vertices,
                double[][] scores)
            {
                int line = Point.LineOf(group, other);

                int edge = -1;
                for (int corner = 0; corner < 3; corner++)
                {
                    if (p.At(corner) == 0 && q.At(corner) == 0)
                    {
                        edge = corner;
                        break;
                    }
                }

                if (edge >= 0)
                {
                    int a = (edge + 1) % 3, b = (edge + 2) % 3;
                    int lower = vertices[a] < vertices[b] ? a : b, upper = lower == a ? b : a;
                    int low = Math.Min(group, other), high = Math.Max(group, other);
                    double dLower = scores[lower][low] - scores[lower][high];
                    double dUpper = scores[upper][low] - scores[upper][high];
                    double amount = dLower == dUpper ? 0.5 : dLower / (dLower - dUpper);
                    amount = Math.Max(0, Math.Min(1, amount));
                    int vertex = amount <= 0 ? vertices[lower] : amount >= 1 ? vertices[upper]
                        : VertexOf(Blend(vertices[lower], 1 - amount, vertices[upper], amount));
                    if (vertex >= _originalVertices && vertex != vertices[lower] && vertex != vertices[upper]
                        && !_crossings.ContainsKey(vertex) && !OnSeam(vertices[lower], vertices[upper]))
                        _crossings[vertex] = (vertices[lower], vertices[upper], low, high, dLower, dUpper, amount);
                    double[] amounts = new double[3];
                    amounts[lower] = 1 - amount;
                    amounts[upper] = amount;
                    return new Point(vertex, amounts[0], amounts[1], amounts[2], line);
                }

                int along = p.IsOn(q.Line0) ? q.Line0 : p.IsOn(q.Line1) ? q.Line1 : -1;
                if (along >= 0 && MeetingPoint(along, group, other, scores, out double w0, out double w1,
                    out double w2))
                    return new Point(VertexOf(Blend(vertices[0], w0, vertices[1], w1, vertices[2], w2)),
                        w0, w1, w2, along, line);

                double amountQ = dp / (dp - dq);
                double b0 = p.B0 + (q.B0 - p.B0) * amountQ, b1 = p.B1 + (q.B1 - p.B1) * amountQ;
                double b2 = p.B2 + (q.B2 - p.B2) * amountQ;
                return new Point(VertexOf(Blend(vertices[0], b0, vertices[1], b1, vertices[2], b2)),
                    b0, b1, b2, along, line);
            }

            /// <summary>
            /// Where the classes of two frontiers meet inside the triangle.
            /// </summary>
            /// <param name="along">The frontier the edge already lies on, as a <see cref="Point.LineOf"/> key.</param>
            /// <returns>Whether the two frontiers share a class and meet inside the triangle.</returns>
            static bool MeetingPoint(int along, int group, int other, double[][] scores, out double b0,
                out double b1, out double b2)
            {
                int[] ids = { along / 8, along % 8, group, other };
                System.Array.Sort(ids);
                int a = ids[0];
                int mine = -1, theirs = -1;
                foreach (int id in ids)
                {
                    if (id == a || id == mine || id == theirs) continue;
                    if (mine < 0) mine = id;
                    else theirs = id;
                }

                b0 = b1 = b2 = 0;
                if (theirs < 0) return false;

                double e1 = scores[0][a] - scores[0][mine], e2 = scores[1][a] - scores[1][mine];
                double e3 = scores[2][a] - scores[2][mine];
                double f1 = scores[0][a] - scores[0][theirs], f2 = scores[1][a] - scores[1][theirs];
                double f3 = scores[2][a] - scores[2][theirs];
                double r1 = e2 - e1, r2 = e3 - e1, s1 = f2 - f1, s2 = f3 - f1;
                double determinant = r1 * s2 - r2 * s1;
                if (Math.Abs(determinant) < Degenerate * Math.Max(1, Math.Abs(r1 * s2) + Math.Abs(r2 * s1)))
                    return false;
                b1 = (-e1 * s2 + f1 * r2) / determinant;
                b2 = (-r1 * f1 + s1 * e1) / determinant;
                b0 = 1 - b1 - b2;
                const double Margin = 1e-6;
                return b0 >= -Margin && b1 >= -Margin && b2 >= -Margin;
            }

            /// <summary>
            /// On a seam side whose two ends pick different classes, one end gets both classes tied
            /// at its higher score: the end not owned by a group, or else the one nearer the crossing.
            /// </summary>
            void MeetAtVertexOnSeam(int p, int q)
            {
                if (!OnSeam(p, q)) return;
                double[] sp = ClassScoresOf(p), sq = ClassScoresOf(q);
                int cp = Best(sp), cq = Best(sq);
                if (cp == cq) return;
                double dp = sp[cp] - sp[cq], dq = sq[cp] - sq[cq];
                double amount = dp == dq ? 0.5 : dp / (dp - dq);
                double[] score = (PinnedOf(p) >= 0 ? q : PinnedOf(q) >= 0 ? p : amount < 0.5 ? p : q) == p ? sp : sq;
                // Both classes are given exactly the same score.
                double raised = Math.Max(score[cp], score[cq]);
                score[cp] = raised;
                score[cq] = raised;
            }

            /// <summary>
            /// Slides each crossing on a side of a source triangle to where the texels along that
            /// side change class, unless that would flip a triangle that uses it.
            /// </summary>
            void MoveCrossings(List<int> corners)
            {
                if (_crossings.Count == 0) return;

                var users = new Dictionary<int, List<int>>();
                for (int t = 0; t < corners.Count / 3; t++)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        int vertex = corners[t * 3 + i];
                        if (!_crossings.ContainsKey(vertex)) continue;
                        if (!users.TryGetValue(vertex, out List<int> list)) users[vertex] = list = new List<int>();
                        list.Add(t);
                    }
                }

                var order = new List<int>(_crossings.Keys);
                order.Sort();
                foreach (int vertex in order)
                {
                    var crossing = _crossings[vertex];
                    double amount = Search(crossing.source0, crossing.source1, crossing.group0, crossing.group1,
                        crossing.atSource0, crossing.atSource1, crossing.amount);
                    if (amount <= 0 || amount >= 1 || Math.Abs(amount - crossing.amount) < 1e-6
                        || !users.TryGetValue(vertex, out List<int> triangles)) continue;

                    int[] signs = new int[triangles.Count];
                    for (int i = 0; i < triangles.Count; i++) signs[i] = Math.Sign(TexelArea(corners, triangles[i]));

                    double oldX = _texelX[vertex], oldY = _texelY[vertex];
                    int[] oldSources = new int[3];
                    double[] oldWeights = new double[3];
                    for (int i = 0; i < 3; i++)
                    {
                        oldSources[i] = _sources[vertex * 3 + i];
                        oldWeights[i] = _weights[vertex * 3 + i];
                    }

                    SetRecipe(vertex, Blend(crossing.source0, 1 - amount, crossing.source1, amount));

                    bool flipped = false;
                    for (int i = 0; i < triangles.Count && !flipped; i++)
                        flipped = signs[i] != 0 && Math.Sign(TexelArea(corners, triangles[i])) != signs[i];

                    if (!flipped) continue;
                    for (int i = 0; i < 3; i++)
                    {
                        _sources[vertex * 3 + i] = oldSources[i];
                        _weights[vertex * 3 + i] = oldWeights[i];
                    }

                    _texelX[vertex] = oldX;
                    _texelY[vertex] = oldY;
                }
            }

            /// <summary>Gives an existing vertex a new recipe and the texel place that goes with it.</summary>
            void SetRecipe(int vertex, Recipe recipe)
            {
                _sources[vertex * 3] = recipe.Source0;
                _sources[vertex * 3 + 1] = recipe.Source1;
                _sources[vertex * 3 + 2] = recipe.Source2;
                _weights[vertex * 3] = recipe.Weight0;
                _weights[vertex * 3 + 1] = recipe.Weight1;
                _weights[vertex * 3 + 2] = recipe.Weight2;

                float[] uvs = _mesh.Uvs;
                double u = 0, v = 0;
                for (int i = 0; i < recipe.Count; i++)
                {
                    int source = _sources[vertex * 3 + i];
                    u += uvs[source * 2] * _weights[vertex * 3 + i];
                    v += uvs[source * 2 + 1] * _weights[vertex * 3 + i];
                }

                _texelX[vertex] = (u * _texture.ScaleU + _texture.OffsetU) * _width - 0.5;
                _texelY[vertex] = (v * _texture.ScaleV + _texture.OffsetV) * _height - 0.5;
            }

            /// <returns>Twice a triangle's signed area in texels.</returns>
            double TexelArea(List<int> corners, int triangle)
            {
                int a = corners[triangle * 3], b = corners[triangle * 3 + 1], c = corners[triangle * 3 + 2];
                return (_texelX[b] - _texelX[a]) * (_texelY[c] - _texelY[a])
                    - (_texelX[c] - _texelX[a]) * (_texelY[b] - _texelY[a]);
            }

            /// <returns>The shape's own triangles with the boundary band's corrected.</returns>
            CutSurface Finish(List<int> cutCorners, List<int> cutLabels, int smoothing)
            {
                int generated = _places.Count;
                int generatedCount = generated - _originalVertices;
                MeshSurfaceDto mesh = _mesh;
                bool colours = mesh.Colours != null && mesh.Colours.Length >= _originalVertices * 4;

                var positions = new float[generated * 3];
                var uvs = new float[generated * 2];
                var tint = colours ? new float[generated * 4] : Array.Empty<float>();
                Array.Copy(mesh.Positions, positions, _originalVertices * 3);
                Array.Copy(mesh.Uvs, uvs, _originalVertices * 2);
                if (colours) Array.Copy(mesh.Colours, tint, _originalVertices * 4);

                int[] sources = generatedCount > 0 ? new int[generatedCount * 3] : null;
                float[] recipeWeights = generatedCount > 0 ? new float[generatedCount * 3] : null;
                for (int v = _originalVertices; v < generated; v++)
                {
                    int at = v - _originalVertices;
                    for (int i = 0; i < 3; i++)
                    {
                        int source = _sources[v * 3 + i];
                        double weight = _weights[v * 3 + i];
                        sources[at * 3 + i] = source;
                        recipeWeights[at * 3 + i] = (float)weight;
                    }

                    Mix(mesh.Positions, positions, 3, v);
                    Mix(mesh.Uvs, uvs, 2, v);
                    if (colours) Mix(mesh.Colours, tint, 4, v);
                }

                var parts = new List<int[]>(mesh.Parts.Count);
                for (int p = 0; p < mesh.Parts.Count; p++)
                    parts.Add(p == mesh.Slot ? cutCorners.ToArray() : mesh.Parts[p]);

                var cut = SplitSurface.Read(new MeshSurfaceDto
                {
                    Positions = positions,
                    Uvs = uvs,
                    Colours = tint,
                    Parts = parts,
                    Slot = mesh.Slot,
                    MeshName = mesh.MeshName,
                    MaterialName = mesh.MaterialName,
                    BaseColour = mesh.BaseColour,
                    UsesAlpha = mesh.UsesAlpha,
                    Textures = mesh.Textures
                });

                // Small pieces are smoothed first by class, then by group within a class.
                int[] labels = cutLabels.ToArray();
                double share = ColourGroups.PatchShareFor(smoothing);
                double[] areas = TexelAreas(cut);
                var classes = new int[labels.Length];
                for (int t = 0; t < labels.Length; t++) classes[t] = _classOf[labels[t]];
                ColourGroups.Smooth(cut, classes, share, areas, MinPieceTexels, null);
                for (int t = 0; t < labels.Length; t++)
                    if (classes[t] != _classOf[labels[t]]) labels[t] = ShadeAt(cutCorners, t, classes[t]);
                ColourGroups.Smooth(cut, labels, share, areas, MinPieceTexels,
                    (from, to) => _classOf[from] == _classOf[to]);

                ColourGrouping grouping = ColourGroups.Restate(cut, labels, _grouping.Groups);

                return grouping == null ? null : new CutSurface(cut, grouping, _originalVertices, sources, recipeWeights);
            }

            /// <returns>Whichever group of a class wins a triangle's corners taken together.</returns>
            int ShadeAt(List<int> corners, int triangle, int colourClass)
            {
                double[] a = ScoresOf(corners[triangle * 3]);
                double[] b = ScoresOf(corners[triangle * 3 + 1]);
                double[] c = ScoresOf(corners[triangle * 3 + 2]);
                int best = -1;
                double score = double.MinValue;
                for (int g = 0; g < _groups; g++)
                {
                    if (_classOf[g] != colourClass) continue;
                    double value = a[g] + b[g] + c[g];
                    if (best < 0 || value > score)
                    {
                        best = g;
                        score = value;
                    }
                }

                return best;
            }

            /// <summary>Every attribute of a generated vertex is the same weighted sum of its sources.</summary>
            void Mix(float[] from, float[] into, int size, int vertex)
            {
                for (int component = 0; component < size; component++)
                {
                    double value = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        int source = _sources[vertex * 3 + i];
                        if (source < 0) continue;
                        value += from[source * size + component] * _weights[vertex * 3 + i];
                    }

                    into[vertex * size + component] = (float)value;
                }
            }

            double[] TexelAreas(SplitSurface cut)
            {
                float[] uvs = cut.Surface.Uvs;
                float texelsPerUv = Math.Abs(_texture.ScaleU * _texture.ScaleV) * _width * _height;
                var areas = new double[cut.TriangleCount];
                for (int t = 0; t < cut.TriangleCount; t++)
                {
                    int a = cut.Corners[t * 3] * 2, b = cut.Corners[t * 3 + 1] * 2, c = cut.Corners[t * 3 + 2] * 2;
                    areas[t] = Math.Abs((uvs[b] - uvs[a]) * (uvs[c + 1] - uvs[a + 1])
                        - (uvs[c] - uvs[a]) * (uvs[b + 1] - uvs[a + 1])) / 2f * texelsPerUv;
                }

                return areas;
            }

            /// <summary>Where along a side the frontier between two classes is, nearest the estimate.</summary>
            double Search(int low, int high, int first, int second, double atLow, double atHigh,
                double estimate)
            {
                double length = Math.Sqrt(TexelDistanceSquared(low, high));
                if (length <= FinestEdgeTexels) return estimate;
                int steps = (int)Math.Min(MaxSideSamples, Math.Ceiling(length));
                double before = atLow;
                double crossing = estimate;
                double best = double.MaxValue;
                for (int i = 1; i <= steps; i++)
                {
                    double amount = (double)i / steps, after = atHigh;
                    if (i < steps)
                    {
                        double[] s = ScoresAt(_texelX[low] + (_texelX[high] - _texelX[low]) * amount,
                            _texelY[low] + (_texelY[high] - _texelY[low]) * amount);
                        after = ClassScore(s, first) - ClassScore(s, second);
                    }

                    if ((before >= 0) != (after >= 0))
                    {
                        double past = (double)(i - 1) / steps;
                        double at = past + (amount - past) * (before / (before - after));
                        double distance = Math.Abs(at - estimate);
                        if (distance < best)
                        {
                            best = distance;
                            crossing = at;
                        }
                    }

                    before = after;
                }

                return Math.Max(0, Math.Min(1, crossing));
            }

            double ClassScore(double[] scores, int colourClass)
            {
                double best = double.MinValue;
                for (int g = 0; g < _groups; g++)
                    if (_classOf[g] == colourClass) best = Math.Max(best, scores[g]);
                return best;
            }

            /// <returns>Whether the two vertices' sources are exactly two vertices that form a seam side.</returns>
            bool OnSeam(int p, int q)
            {
                int found = -1, second = -1;
                for (int i = 0; i < 6; i++)
                {
                    int source = _sources[(i < 3 ? p : q) * 3 + i % 3];
                    if (source < 0 || source == found || source == second) continue;
                    if (found < 0) found = source;
                    else if (second < 0) second = source;
                    else return false;
                }

                return second >= 0 && _seams.Contains(MixedKeys.Pair(Math.Min(found, second), Math.Max(found, second)));
            }

            /// <summary>Fills an outline with triangles, wound the way the outline is.</summary>
            static int Triangulate(List<Point> polygon, int group, List<int> corners, List<int> labels)
            {
                // Repeated vertices, where a crossing lands on an existing vertex, are dropped.
                var clean = new List<Point>(polygon.Count);
                foreach (Point p in polygon) if (clean.Count == 0 || clean[clean.Count - 1].Vertex != p.Vertex) clean.Add(p);
                while (clean.Count > 1 && clean[0].Vertex == clean[clean.Count - 1].Vertex) clean.RemoveAt(clean.Count - 1);

                int made = 0;
                while (clean.Count > 3)
                {
                    int ear = -1;
                    for (int i = 0; i < clean.Count; i++)
                    {
                        if (Area(clean[(i + clean.Count - 1) % clean.Count], clean[i], clean[(i + 1) % clean.Count]) > Degenerate)
                        {
                            ear = i;
                            break;
                        }
                    }

                    if (ear < 0)
                    {
                        for (int i = 1; i + 1 < clean.Count; i++) made += Add(clean[0], clean[i], clean[i + 1], group, corners, labels);
                        return made;
                    }

                    made += Add(clean[(ear + clean.Count - 1) % clean.Count], clean[ear], clean[(ear + 1) % clean.Count],
                        group, corners, labels);
                    clean.RemoveAt(ear);
                }

                if (clean.Count == 3) made += Add(clean[0], clean[1], clean[2], group, corners, labels);
                return made;
            }

            /// <summary>
            /// Appends one triangle, unless two of its corners are the same vertex.
            /// </summary>
            static int Add(Point a, Point b, Point c, int group, List<int> corners, List<int> labels)
            {
                if (a.Vertex == b.Vertex || b.Vertex == c.Vertex || c.Vertex == a.Vertex) return 0;
                corners.Add(a.Vertex);
                corners.Add(b.Vertex);
                corners.Add(c.Vertex);
                labels.Add(group);
                return 1;
            }

            static double Area(Point a, Point b, Point c) =>
                (b.B1 - a.B1) * (c.B2 - a.B2) - (b.B2 - a.B2) * (c.B1 - a.B1);

            /// <summary>
            /// The recipe for a weighted mix of up to three vertices, in terms of original vertices,
            /// sorted by weld so the same mix always gives the same recipe.
            /// </summary>
            Recipe Blend(int a, double amountA, int b, double amountB, int c = -1, double amountC = 0)
            {
                int used = 0;
                used = AddRecipe(a, amountA, used);
                used = AddRecipe(b, amountB, used);
                used = AddRecipe(c, amountC, used);

                int[] weld = _surface.Weld;
                for (int i = 1; i < used; i++)
                {
                    for (int j = i; j > 0 && Before(weld, _blendSources[j], _blendSources[j - 1]); j--)
                    {
                        (_blendSources[j], _blendSources[j - 1]) = (_blendSources[j - 1], _blendSources[j]);
                        (_blendWeights[j], _blendWeights[j - 1]) = (_blendWeights[j - 1], _blendWeights[j]);
                    }
                }

                int kept = 0;
                bool dropped = false;
                for (int i = 0; i < used; i++)
                {
                    if (Math.Abs(_blendWeights[i]) < NoWeight)
                    {
                        dropped |= _blendWeights[i] != 0;
                        continue;
                    }

                    _blendSources[kept] = _blendSources[i];
                    _blendWeights[kept] = _blendWeights[i];
                    kept++;
                }

                if (dropped)
                {
                    double total = 0;
                    for (int i = 0; i < kept; i++) total += _blendWeights[i];
                    for (int i = 0; i < kept; i++) _blendWeights[i] = kept == 1 ? 1.0 : _blendWeights[i] / total;
                }

                return new Recipe(kept,
                    kept > 0 ? _blendSources[0] : -1, kept > 0 ? _blendWeights[0] : 0,
                    kept > 1 ? _blendSources[1] : -1, kept > 1 ? _blendWeights[1] : 0,
                    kept > 2 ? _blendSources[2] : -1, kept > 2 ? _blendWeights[2] : 0);
            }

            /// <summary>Orders sources by their welded place, then by their own index.</summary>
            static bool Before(int[] weld, int source, int other) =>
                weld[source] == weld[other] ? source < other : weld[source] < weld[other];

            /// <summary>
            /// Adds a vertex's sources, scaled by an amount, to the blend being built.
            /// </summary>
            /// <returns>How many sources the blend now holds.</returns>
            int AddRecipe(int vertex, double amount, int used)
            {
                if (vertex < 0 || amount == 0) return used;
                for (int i = 0; i < 3; i++)
                {
                    int source = _sources[vertex * 3 + i];
                    if (source < 0) continue;
                    double weight = _weights[vertex * 3 + i] * amount;
                    int at = Array.IndexOf(_blendSources, source, 0, used);
                    if (at >= 0)
                    {
                        _blendWeights[at] += weight;
                        continue;
                    }

                    if (used == 3) throw new InvalidOperationException("A cut point fell outside its triangle.");
                    _blendSources[used] = source;
                    _blendWeights[used] = weight;
                    used++;
                }

                return used;
            }

            /// <returns>
            /// The vertex a recipe makes, created once however often it is asked for.
            /// </returns>
            int VertexOf(Recipe recipe)
            {
                if (recipe.Count == 1 && recipe.Weight0 == 1.0) return recipe.Source0; // a vertex of the mesh
                if (_made.TryGetValue(recipe, out int made))
                {
                    return made;
                }

                made = _places.Count;
                _made[recipe] = made;

                _sources.Add(recipe.Source0);
                _sources.Add(recipe.Source1);
                _sources.Add(recipe.Source2);
                _weights.Add(recipe.Weight0);
                _weights.Add(recipe.Weight1);
                _weights.Add(recipe.Weight2);
                _places.Add(PlaceOf(recipe));
                _madePinned.Add(PinnedOf(recipe));

                float[] uvs = _mesh.Uvs;
                double u = 0, v = 0;
                for (int i = 0; i < recipe.Count; i++)
                {
                    int source = i == 0 ? recipe.Source0 : i == 1 ? recipe.Source1 : recipe.Source2;
                    double weight = i == 0 ? recipe.Weight0 : i == 1 ? recipe.Weight1 : recipe.Weight2;
                    u += uvs[source * 2] * weight;
                    v += uvs[source * 2 + 1] * weight;
                }

                AddTexelPlace(u, v);
                return made;
            }

            /// <returns>The group all of a recipe's sources belong to outright, or -1.</returns>
            int PinnedOf(Recipe recipe)
            {
                int group = _pinned[recipe.Source0];
                if (recipe.Count > 1 && _pinned[recipe.Source1] != group) return -1;
                if (recipe.Count > 2 && _pinned[recipe.Source2] != group) return -1;
                return group;
            }

            /// <summary>
            /// The welded place a recipe stands at. Sources at one welded place stand there; a
            /// blend of several places is a new place, shared by every recipe that blends the
            /// same places alike, so a seam stays closed.
            /// </summary>
            int PlaceOf(Recipe recipe)
            {
                int[] weld = _surface.Weld;
                int[] places = new int[3];
                double[] weights = new double[3];
                int count = 0;
                for (int i = 0; i < recipe.Count; i++)
                {
                    int place = weld[i == 0 ? recipe.Source0 : i == 1 ? recipe.Source1 : recipe.Source2];
                    double weight = i == 0 ? recipe.Weight0 : i == 1 ? recipe.Weight1 : recipe.Weight2;

                    int at = Array.IndexOf(places, place, 0, count);
                    if (at >= 0)
                    {
                        weights[at] += weight;
                        continue;
                    }

                    places[count] = place;
                    weights[count] = weight;
                    count++;
                }

                if (count == 1) return places[0];

                var key = new Recipe(count, places[0], weights[0], places[1], weights[1],
                    count > 2 ? places[2] : -1, count > 2 ? weights[2] : 0);
                if (_madePlaces.TryGetValue(key, out int result))
                {
                    return result;
                }

                result = _nextPlace++;
                _madePlaces[key] = result;
                return result;
            }

            /// <summary>
            /// Records the texel-space place of a new vertex; its scores are read when first needed.
            /// </summary>
            void AddTexelPlace(double u, double v)
            {
                _texelX.Add((u * _texture.ScaleU + _texture.OffsetU) * _width - 0.5);
                _texelY.Add((v * _texture.ScaleV + _texture.OffsetV) * _height - 0.5);
                _scores.Add(null);
                _classScores.Add(null);
            }

            /// <returns>
            /// Every group's score at a vertex, read at its reading place.
            /// </returns>
            double[] ScoresOf(int vertex)
            {
                double[] scores = _scores[vertex];
                if (scores != null) return scores;

                (double x, double y) = ReadingPlace(vertex);
                scores = ScoresAt(x, y);

                // A vertex owned by a group outright is made to read as that group, by a margin.
                int pinned = PinnedOf(vertex);
                if (pinned >= 0)
                {
                    double own = double.MinValue, elsewhere = double.MinValue;
                    for (int g = 0; g < _groups; g++)
                        if (_classOf[g] == _classOf[pinned]) own = Math.Max(own, scores[g]);
                        else elsewhere = Math.Max(elsewhere, scores[g]);
                    if (own < elsewhere + PinMargin) scores[pinned] = elsewhere + Math.Max(1.0, elsewhere - own);
                }

                _scores[vertex] = scores;
                return scores;
            }

            /// <returns>
            /// Every group's score at a texel place, filtered bilinearly between box-filtered texels.
            /// </returns>
            double[] ScoresAt(double x, double y)
            {
                double column = Math.Floor(x), row = Math.Floor(y);
                double fx = x - column, fy = y - row;
                long c = (long)column, r = (long)row;

                _colour[0] = _colour[1] = _colour[2] = _colour[3] = 0;
                AddBox(c, r, (1 - fx) * (1 - fy));
                AddBox(c + 1, r, fx * (1 - fy));
                AddBox(c, r + 1, (1 - fx) * fy);
                AddBox(c + 1, r + 1, fx * fy);
                return Score(_colour[0], _colour[1], _colour[2], new double[_groups]);
            }

            void AddBox(long column, long row, double weight)
            {
                if (weight == 0) return;
                Box(column, row);
                for (int i = 0; i < 4; i++) _colour[i] += _box[i] * weight;
            }

            /// <returns>The group whose colour is nearest a texel's, or Unseen for a see-through texel.</returns>
            int TexelLabel(long column, long row)
            {
                int texel = Wrap(row, _height, _texture.RepeatV) * _width + Wrap(column, _width, _texture.RepeatU);
                byte label = _texelLabels[texel];
                if (label != Unknown) return label;

                int at = texel * 4;
                byte[] pixels = _texture.Pixels;
                label = _mesh.UsesAlpha && pixels[at + 3] < 128 ? Unseen : (byte)Best(Score(
                    TextureSampler.ToLinear(pixels[at]), TextureSampler.ToLinear(pixels[at + 1]),
                    TextureSampler.ToLinear(pixels[at + 2]), _texelScores));
                _texelLabels[texel] = label;
                return label;
            }

            /// <summary>The average of the 3×3 texels around one, in linear colour with alpha.</summary>
            void Box(long column, long row)
            {
                byte[] pixels = _texture.Pixels;
                for (int i = 0; i < 4; i++) _box[i] = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int r = Wrap(row + dy, _height, _texture.RepeatV);
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int at = (r * _width + Wrap(column + dx, _width, _texture.RepeatU)) * 4;
                        _box[0] += TextureSampler.ToLinear(pixels[at]);
                        _box[1] += TextureSampler.ToLinear(pixels[at + 1]);
                        _box[2] += TextureSampler.ToLinear(pixels[at + 2]);
                        _box[3] += pixels[at + 3] / 255.0;
                    }
                }

                for (int i = 0; i < 4; i++) _box[i] /= 9;
            }

            /// <summary>Wraps a texel index when the texture repeats, and clamps it to the edge otherwise.</summary>
            static int Wrap(long index, int size, bool repeat)
            {
                if (repeat)
                {
                    long remainder = index % size;
                    return (int)(remainder < 0 ? remainder + size : remainder);
                }

                return (int)Math.Max(0, Math.Min(size - 1, index));
            }

            /// <returns>
            /// Each group's score for a linear colour: minus the squared Lab distance to its centre,
            /// lightness halved, with lower groups winning ties.
            /// </returns>
            double[] Score(double r, double g, double b, double[] scores)
            {
                SplitSurface.LinearToLab(r * _tint[0], g * _tint[1], b * _tint[2], _lab, 0);
                double lightness = _lab[0] * 0.5;
                for (int group = 0; group < _groups; group++)
                {
                    double dl = lightness - _centres[group * 3];
                    double da = _lab[1] - _centres[group * 3 + 1];
                    double db = _lab[2] - _centres[group * 3 + 2];
                    scores[group] = -(dl * dl + da * da + db * db) - group * TieBreak;
                }

                return scores;
            }

            static int Best(double[] scores)
            {
                int best = 0;
                for (int i = 1; i < scores.Length; i++) if (scores[i] > scores[best]) best = i;
                return best;
            }
        }
    }
}
