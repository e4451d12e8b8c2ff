using System;
using VelvoVo.ZenneLor.Contracts.Equipment;
using System.Linq;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// One material slot's part of a mesh, opened up for the Spray Tool: the triangles of
    /// that slot, their areas, their colours, which of them touch and where they are.
    /// </summary>
    public sealed class SplitSurface
    {
        private SplitSurface() { }
        
        /// <summary>The mesh this part was cut from.</summary>
        public MeshSurfaceDto Surface { get; private set; }
        
        /// <summary>The triangles' corners as vertex indices — three per triangle.</summary>
        public int[] Corners { get; private set; }
        
        /// <summary>How many triangles there are.</summary>
        public int TriangleCount => Corners.Length / 3;
        
        /// <summary>One area per triangle.</summary>
        public double[] Areas { get; private set; }
        
        /// <summary>The sum of the areas.</summary>
        public double TotalArea { get; private set; }
        
        /// <summary>Three components per triangle, linear light.</summary>
        public double[] Linear { get; private set; }
        
        /// <summary>Three components per triangle, CIELAB.</summary>
        public double[] Lab { get; private set; }
        
        /// <summary>One weight per triangle, 0-1.</summary>
        public double[] Opacity { get; private set; }
        
        /// <summary>False when neither a texture nor vertex colours answered.</summary>
        public bool HasColourSource { get; private set; }
        
        /// <summary>Welded ids: vertices at one place share one, which is how a join found in vertex data is known.</summary>
        public int[] Weld { get; private set; }
        
        /// <summary>The texture the colours were read from, if there was one.</summary>
        public MeshTextureDto MainTexture { get; private set; }
        
        private int[] _neighbourStart;
        private int[] _neighbours;

        /// <summary>The triangles that touch triangle, edge to edge.</summary>
        public ArraySegment<int> NeighboursOf(int triangle) =>
            new ArraySegment<int>(_neighbours, _neighbourStart[triangle],
                _neighbourStart[triangle + 1] - _neighbourStart[triangle]);
        
        /// <summary>
        /// Opens up the part <paramref name="surface"/> carries in its own
        /// <see cref="MeshSurfaceDto.Slot"/>.
        /// </summary>
        public static SplitSurface Read(MeshSurfaceDto surface)
        {
            if (surface?.Positions == null || surface.Parts == null ||
                surface.Slot < 0 || surface.Slot >= surface.Parts.Count)
                throw new ArgumentException("The mesh has no such part.", nameof(surface));
            
            int[] corners = surface.Parts[surface.Slot] ?? Array.Empty<int>();
            int vertexCount = surface.Positions.Length / 3;
            if (corners.Length % 3 != 0 || corners.Any(index => index < 0 || index >= vertexCount))
                throw new ArgumentException("The part's triangles point at vertices the mesh hasn't got.", nameof(surface));
            
            SplitSurface split = new SplitSurface
            {
                Surface = surface,
                Corners = corners,
                MainTexture = surface.Textures?.FirstOrDefault(texture => texture.IsMain && texture.Pixels != null),
            };
            split.Weld = WeldVertices(surface.Positions);
            split.MeasureAreas();
            split.ReadColours();
            split.FindNeighbours();
            return split;
        }
        
        /// <summary>The welded id for every vertex — vertices a hard edge or a seam put in two places share one.</summary>
        public static int[] WeldVertices(float[] positions)
        {
            int vertexCount = positions.Length / 3;
            int[] weld = new int[vertexCount];
            if (vertexCount == 0) return weld;
            
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int i = 0; i < vertexCount; i++)
            {
                minX = Math.Min(minX, positions[i * 3]); minY = Math.Min(minY, positions[i * 3 + 1]); minZ = Math.Min(minZ, positions[i * 3 + 2]);
                maxX = Math.Max(maxX, positions[i * 3]); maxY = Math.Max(maxY, positions[i * 3 + 1]); maxZ = Math.Max(maxZ, positions[i * 3 + 2]);
            }
            double diagonal = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY) + (maxZ - minZ) * (maxZ - minZ));
            double cell = diagonal > 0 ? diagonal * 1e-6 : 1e-9;

            Dictionary<(long, long, long), int> first = new Dictionary<(long, long, long), int>(vertexCount, MixedKeys.Triples);
            for (int i = 0; i < vertexCount; i++)
            {
                (long, long, long) cell3 = ((long)Math.Round((positions[i * 3] - minX) / cell),
                    (long)Math.Round((positions[i * 3 + 1] - minY) / cell), (long)Math.Round((positions[i * 3 + 2] - minZ) / cell));
                if (first.TryGetValue(cell3, out int existing)) weld[i] = existing;
                else { first[cell3] = i; weld[i] = i; }
            }
            return weld;
        }
        
        /// <summary>The triangles touching each triangle, edge to edge — where the two share two vertices, as welded ids.</summary>
        public static (int[] start, int[] neighbours) FindNeighbours(int[] corners, int[] weld)
        {
            int triangleCount = corners.Length / 3;
            List<int>[] lists = new List<int>[triangleCount];
            Dictionary<long, int> owner = new Dictionary<long, int>(corners.Length, MixedKeys.Instance);
            for (int t = 0; t < triangleCount; t++)
            {
                lists[t] = new List<int>(3);
                for (int corner = 0; corner < 3; corner++)
                {
                    int a = weld[corners[t * 3 + corner]], b = weld[corners[t * 3 + (corner + 1) % 3]];
                    if (a == b) continue;
                    
                    long key = MixedKeys.Pair(Math.Min(a, b), Math.Max(a, b));
                    if (!owner.TryGetValue(key, out int other)) { owner[key] = t; continue; }
                    if (other == t || lists[other].Contains(t)) continue;
                    
                    lists[other].Add(t);
                    lists[t].Add(other);
                }
            }
            
            int[] start = new int[triangleCount + 1];
            for (int t = 0; t < triangleCount; t++) start[t + 1] = start[t] + lists[t].Count;
            int[] neighbours = new int[start[triangleCount]];
            for (int t = 0; t < triangleCount; t++) lists[t].CopyTo(neighbours, start[t]);
            return (start, neighbours);
        }
        
        /// <summary>One linear RGB colour in unit range is mapped into CIELAB under D65.</summary>
        public static void LinearToLab(double r, double g, double b, double[] lab, int offset)
        {
            // The D65 white point, 0.95047, 1, 1.08883.
            const double whiteX = 0.95047, whiteZ = 1.08883;
            double fx = LabCurve((0.4124564 * r + 0.3575761 * g + 0.1804375 * b) / whiteX);
            double fy = LabCurve(0.2126729 * r + 0.7151522 * g + 0.0721750 * b);
            double fz = LabCurve((0.0193339 * r + 0.1191920 * g + 0.9503041 * b) / whiteZ);
            lab[offset] = 116 * fy - 16;
            lab[offset + 1] = 500 * (fx - fy);
            lab[offset + 2] = 200 * (fy - fz);
        }
        
        private static double LabCurve(double t) => t > 216.0 / 24389.0 ? Math.Pow(t, 1.0 / 3.0) : t * (841.0 / 108.0) + 4.0 / 29.0;
        
        private void MeasureAreas()
        {
            float[] positions = Surface.Positions;
            Areas = new double[TriangleCount];
            TotalArea = 0;
            for (int t = 0; t < TriangleCount; t++)
            {
                Areas[t] = TriangleArea(positions, Corners[t * 3], Corners[t * 3 + 1], Corners[t * 3 + 2]);
                TotalArea += Areas[t];
            }
        }
        
        /// <summary>Half of the cross of two of the triangle's edges.</summary>
        public static double TriangleArea(float[] positions, int a, int b, int c)
        {
            double ux = positions[b * 3] - positions[a * 3], uy = positions[b * 3 + 1] - positions[a * 3 + 1], uz = positions[b * 3 + 2] - positions[a * 3 + 2];
            double vx = positions[c * 3] - positions[a * 3], vy = positions[c * 3 + 1] - positions[a * 3 + 1], vz = positions[c * 3 + 2] - positions[a * 3 + 2];
            double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
            return Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2;
        }
        
        /// <summary>
        /// Each triangle's colour, CIELAB and linear, with its weight: sampled from the texture
        /// where there is one, averaged from the vertex colours where there is not, and the
        /// material's own colour takes the vertex's place where the mesh has none.
        /// </summary>
        private void ReadColours()
        {
            MeshSurfaceDto surface = Surface;
            float[] uvs = surface.Uvs ?? Array.Empty<float>();
            float[] vertexColours = surface.Colours ?? Array.Empty<float>();
            int vertexCount = surface.Positions.Length / 3;

            TextureSampler sampler = MainTexture != null && uvs.Length >= vertexCount * 2 ? new TextureSampler(MainTexture) : null;
            bool useVertexColours = sampler == null && vertexColours.Length >= vertexCount * 4;
            double[] baseLinear =
            {
                TextureSampler.SrgbUnitToLinear(surface.BaseColour.R),
                TextureSampler.SrgbUnitToLinear(surface.BaseColour.G),
                TextureSampler.SrgbUnitToLinear(surface.BaseColour.B),
            };
            double[] colour = new double[3];
            double[] rgba = new double[4];

            HasColourSource = sampler != null || useVertexColours;
            Linear = new double[TriangleCount * 3];
            Lab = new double[TriangleCount * 3];
            Opacity = new double[TriangleCount];

            for (int t = 0; t < TriangleCount; t++)
            {
                int a = Corners[t * 3], b = Corners[t * 3 + 1], c = Corners[t * 3 + 2];
                double opacity = 1;
                colour[0] = colour[1] = colour[2] = 1;
                if (sampler != null) opacity = SampleTexture(sampler, uvs, a, b, c, surface.UsesAlpha, colour, rgba);
                else if (useVertexColours) AverageVertexColours(vertexColours, a, b, c, colour);
                // With neither, the triangle keeps the material's colour and full weight,
                // so a model with no UVs and no vertex paint still paints.
                Opacity[t] = opacity;

                for (int i = 0; i < 3; i++) Linear[t * 3 + i] = colour[i] * baseLinear[i];
                LinearToLab(Linear[t * 3], Linear[t * 3 + 1], Linear[t * 3 + 2], Lab, t * 3);
            }
        }
        
        private static readonly double[,] SamplePoints =
        {
            { 1.0 / 3, 1.0 / 3, 1.0 / 3 },
            { 2.0 / 3, 1.0 / 6, 1.0 / 6 },
            { 1.0 / 6, 2.0 / 3, 1.0 / 6 },
            { 1.0 / 6, 1.0 / 6, 2.0 / 3 },
            { 0.45, 0.45, 0.10 },
            { 0.10, 0.45, 0.45 },
            { 0.45, 0.10, 0.45 },
        };

        private static double SampleTexture(TextureSampler sampler, float[] uvs, int a, int b, int c, bool usesAlpha, double[] colour, double[] rgba)
        {
            int samples = SamplePoints.GetLength(0);
            double[] weighted = new double[3], plain = new double[3];
            double weight = 0;
            for (int s = 0; s < samples; s++)
            {
                double pa = SamplePoints[s, 0], pb = SamplePoints[s, 1], pc = SamplePoints[s, 2];
                sampler.Sample(uvs[a * 2] * pa + uvs[b * 2] * pb + uvs[c * 2] * pc, uvs[a * 2 + 1] * pa + uvs[b * 2 + 1] * pb + uvs[c * 2 + 1] * pc, rgba);
                double w = usesAlpha ? rgba[3] / 255.0 : 1.0;
                weight += w;
                for (int i = 0; i < 3; i++)
                {
                    double linear = TextureSampler.ToLinear(rgba[i]);
                    plain[i] += linear;
                    weighted[i] += linear * w;
                }
            }
            bool visible = weight > 1e-6;
            for (int i = 0; i < 3; i++) colour[i] = visible ? weighted[i] / weight : plain[i] / samples;
            return weight / samples;
        }

        private static void AverageVertexColours(float[] vertexColours, int a, int b, int c, double[] colour)
        {
            for (int i = 0; i < 3; i++)
                colour[i] = (TextureSampler.SrgbUnitToLinear(vertexColours[a * 4 + i]) + TextureSampler.SrgbUnitToLinear(vertexColours[b * 4 + i]) + TextureSampler.SrgbUnitToLinear(vertexColours[c * 4 + i])) / 3.0;
        }

        private void FindNeighbours()
        {
            (int[] start, int[] neighbours) = FindNeighbours(Corners, Weld);
            _neighbourStart = start;
            _neighbours = neighbours;
        }
    }
    
    /// <summary>
    /// GetHashCode and Equals for the key types the cell-hash paths use, so that those
    /// paths cost nothing per call.
    /// </summary>
    public sealed class MixedKeys : IEqualityComparer<long>, IEqualityComparer<ValueTuple<long, long, long>>
    {
        private MixedKeys() { }
        
        /// <summary>Two non-negative ids packed into one key, the high id above.</summary>
        public static long Pair(int high, int low) => ((long)high << 32) | (uint)low;
        
        public static readonly MixedKeys Instance = new MixedKeys();
        public static readonly IEqualityComparer<(long, long, long)> Triples = Instance;
        
        public bool Equals(long x, long y) => x == y;
        
        // Dictionary buckets by the low bits of the hash code, and packed pairs of small ids
        // differ in few of them. Unmixed, keys land in a handful of buckets. One MurmurHash3
        // 64-bit finaliser spreads the packed bits across the hash.
        public int GetHashCode(long value) => Mix((ulong)value);

        public bool Equals((long, long, long) x, (long, long, long) y) =>
            x.Item1 == y.Item1 && x.Item2 == y.Item2 && x.Item3 == y.Item3;
        
        /// <summary>
        /// A cell's three coordinates folded into one value before the mix.
        /// </summary>
        public int GetHashCode((long, long, long) value)
        {
            // Odd constants to mix the three coordinates into one 64-bit value before the
            // avalanche, so the three axes don't cancel each other out.
            return Mix((ulong)(((value.Item1 * -7046029254386353131L ^ value.Item2) * -4417276706812531889L ^ value.Item3) * 1609587929392839161L));
        }

        private static int Mix(ulong value)
        {
            // The MurmurHash3 64-bit finaliser.
            const ulong a = 18397679294719823053ul, b = 14181476777654086739ul;
            value ^= value >> 33;
            value *= a;
            value ^= value >> 33;
            value *= b;
            value ^= value >> 33;
            return (int)value ^ (int)(value >> 32);
        }
    }
    
    /// <summary>
    /// Parallel triangle streams: where each triangle stood in old texture space, and
    /// where it goes in the new one.
    /// </summary>
    public sealed class BakeTriangles
    {
        public BakeTriangles(float[] positions, float[] oldUvs, float[] newUvs)
        {
            Positions = positions;
            OldUvs = oldUvs;
            NewUvs = newUvs;
        }
        
        public float[] Positions { get; }
        
        public float[] OldUvs { get; }
        
        public float[] NewUvs { get; }
        
        public int Count => NewUvs.Length / 6;
    }
}
