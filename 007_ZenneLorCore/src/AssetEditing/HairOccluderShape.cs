/*
 * Turns a hair mesh's vertex bounds and a shape of relative values into a capped cylinder along Z
 * whose top edge sets where the occluder cuts, and measures an existing cylinder back into such a
 * shape. Edge and radius are fractions of the mesh's height and X width, tilt is in degrees, and
 * head scale, lift and height pass through unchanged. With, Clamp, LiftOf and HeightOf keep every
 * value in range for both Build and FromCylinder. NearestRightAngleTurn snaps a quaternion to the
 * nearest entry of a fixed table of right-angle rotations.
 */
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Turns where one hair mesh's cut falls into where its occluder's sits, relative to an avatar's
/// head.
/// </summary>
public static class HairOccluderShape
{
    public const string ObjectName = "Hair Occluder";

    public const string OldObjectName = "Body Occluder";

    /// <summary>
    /// Edge places the tangent point as a fraction of the mesh's height above its lowest vertex: -1
    /// is one full height below it, 0 is at it, 1 is at the highest vertex.
    /// </summary>
    public const float MinEdge = -1f;

    public const float MaxEdge = 1f;

    /// <summary>
    /// Radius is a fraction of the mesh's X width, so 0.5 on a mesh 10 wide gives a radius of 5.
    /// </summary>
    public const float MinRadius = 0.05f;

    public const float MaxRadius = 3f;

    /// <summary>Either way.</summary>
    public const float MaxTilt = 45f;

    public const float MinHead = 0.7f;

    public const float MaxHead = 1.5f;

    public const float MaxLift = 5f;

    public const float LiftStep = 0.25f;

    public const float MinHeight = 0.5f;

    public const float MaxHeight = 2f;

    public const float FirstHeight = 1f;

    public const float FirstRadius = 0.5f;

    public const float FirstHead = 1.1f;

    /// <summary>How many sides the cylinder is drawn with.</summary>
    public const int Segments = 48;

    public const float HeadUnitsPerCentimetre = 9.88f;

    public static readonly AxisVec3 HeadCentre = new(0f, 4.65f, -4.2f);

    public static readonly AxisVec3 HeadRadii = new(7.7f, 8.45f, 9.6f);

    public static readonly System.Collections.Generic.IReadOnlyList<(float X, float Y, float Z, float W)> RightAngleTurns = MakeRightAngleTurns();

    /// <summary>
    /// The starting shape puts the tangent at the mesh's lowest point with a radius of half the
    /// width and no tilt; With falls back to it when no shape is given.
    /// </summary>
    public static OccluderShapeDto Guess()
        => new()
        {
            Edge = 0,
            Radius = FirstRadius,
            Tilt = 0,
            Head = FirstHead,
            Lift = 0,
            Height = FirstHeight,
        };

    /// <summary>
    /// Each given value replaces the one from the shape, then every field is clamped; a NaN edge,
    /// radius, tilt or head lands on its low bound.
    /// </summary>
    public static OccluderShapeDto With(
        OccluderShapeDto? shape,
        float? edge = null,
        float? radius = null,
        float? tilt = null,
        float? head = null,
        float? lift = null,
        float? height = null)
    {
        var fallback = shape ?? Guess();
        return new OccluderShapeDto
        {
            Edge = Clamp(edge ?? fallback.Edge, MinEdge, MaxEdge),
            Radius = Clamp(radius ?? fallback.Radius, MinRadius, MaxRadius),
            Tilt = Clamp(tilt ?? fallback.Tilt, -MaxTilt, MaxTilt),
            Head = Clamp(head ?? fallback.Head, MinHead, MaxHead),
            Lift = LiftOf(lift ?? fallback.Lift),
            Height = HeightOf(height ?? fallback.Height),
        };
    }

    /// <summary>
    /// Zero, negative or NaN heights reset to FirstHeight rather than MinHeight; 0.3 becomes 0.5
    /// and 3 becomes 2.
    /// </summary>
    public static float HeightOf(float height) => height > 0 ? Math.Min(Math.Max(height, MinHeight), MaxHeight) : FirstHeight;

    /// <summary>
    /// Null when there's nothing to cut -- no parts, or no vertices to measure against.
    /// </summary>
    public static OccluderMeshDto? Build(IEnumerable<OccluderPartDto> parts, OccluderShapeDto shape)
    {
        // Stored shapes are clamped again here, so out-of-range values can't stretch the mesh.
        var cut = With(shape);
        Bounds bounds = BoundsOf(parts);
        if (!bounds.HasAny)
        {
            return null;
        }

        // The floors keep a flat mesh from giving a zero radius or a zero-length cylinder.
        float width = Math.Max(bounds.MaxX - bounds.MinX, 0.0001f);
        float height = Math.Max(bounds.MaxY - bounds.MinY, 0.0001f);
        float depth = Math.Max(bounds.MaxZ - bounds.MinZ, 0.0001f);
        float centreZ = (bounds.MinZ + bounds.MaxZ) / 2;
        float tangentY = bounds.MinY + (cut.Edge * height);

        float radius = cut.Radius * width;
        float tilt = cut.Tilt * (float)Math.PI / 180;
        float sin = (float)Math.Sin(tilt);
        // Negating the cosine puts the centre below the tangent point, so the circle always passes
        // through (0, tangentY) and tilt swings the centre sideways: Y bounds 0..2, width 1, Edge
        // 0.5, Radius 0.5 give tangentY 1 and centre (0, 0.5); Tilt 30 moves it to (0.25, 0.567).
        float cos = -(float)Math.Cos(tilt);
        float centreX = radius * sin;
        float centreY = tangentY + (radius * cos);

        // The cylinder overhangs the mesh by half its depth at each end, so it is twice the mesh's
        // depth long.
        float endBack = bounds.MinZ - (depth * 0.5f);
        float endFront = bounds.MaxZ + (depth * 0.5f);

        (float[] positions, int[] triangles) = Cylinder(centreX, centreY, radius, endBack, endFront, Segments);
        return new OccluderMeshDto
        {
            Positions = positions,
            Triangles = triangles,
            HeadScale = cut.Head,
            HeadLift = cut.Lift,
            HeadHeight = cut.Height,
            Tangent = new AxisVec3(0, tangentY, centreZ),
            Centre = new AxisVec3(centreX, centreY, centreZ),
            Radius = radius,
        };
    }

    /// <summary>
    /// Backwards through <see cref="Build"/> — where an occluder's cylinder currently sits,
    /// as a fraction of the mesh it was cut against, plus the head scale and lift it was
    /// lined up with. Null when there's nothing to measure against, or no cylinder to measure.
    /// </summary>
    public static OccluderShapeDto? FromCylinder(
        IEnumerable<OccluderPartDto> parts,
        float centreX,
        float centreY,
        float radius,
        float head,
        float lift,
        float headHeight)
    {
        Bounds bounds = BoundsOf(parts);
        // Writing the radius test as !(radius > 0) also rejects a NaN radius.
        if (!bounds.HasAny || !(radius > 0) || float.IsNaN(centreX) || float.IsNaN(centreY))
        {
            return null;
        }

        float width = Math.Max(bounds.MaxX - bounds.MinX, 0.0001f);
        float height = Math.Max(bounds.MaxY - bounds.MinY, 0.0001f);

        // This undoes centreX = radius × sin(tilt); clamping the ratio keeps Asin from returning
        // NaN, and With then cuts the ±90° result to ±45°.
        double tilt = Math.Asin(Math.Min(Math.Max(centreX / radius, -1f), 1f));
        // The tangent height is recovered as centreY + radius × cos(tilt), as Build placed it:
        // centre (0, 0.5) with radius 0.5 over Y bounds 0..2 gives edge 0.5.
        float edge = (centreY + (radius * (float)Math.Cos(tilt)) - bounds.MinY) / height;

        return With(null, edge, radius / width, (float)(tilt * 180 / Math.PI), head, lift, headHeight);
    }

    public static int NearestRightAngleTurn(float x, float y, float z, float w)
    {
        // Dividing by the length lets unnormalised input compare fairly; a zero or NaN length
        // returns index 0, the identity.
        double length = Math.Sqrt(((double)x * x) + ((double)y * y) + ((double)z * z) + ((double)w * w));
        if (!(length > 1e-6))
        {
            return 0;
        }

        int best = 0;
        double bestDot = -1;
        for (int i = 0; i < RightAngleTurns.Count; i++)
        {
            var (tx, ty, tz, tw) = RightAngleTurns[i];
            // The absolute value is taken because q and -q are the same rotation; the epsilon
            // keeps the earliest index on ties.
            double dot = Math.Abs((tx * x) + (ty * y) + (tz * z) + (tw * w)) / length;
            if (dot > bestDot + 1e-6)
            {
                best = i;
                bestDot = dot;
            }
        }

        return best;
    }

    /// <summary>
    /// The table holds the identity, six quarter turns and three half turns about the axes, six
    /// half turns about face diagonals and eight third turns about body diagonals, 24 in all, each
    /// with W last and of unit length.
    /// </summary>
    private static (float X, float Y, float Z, float W)[] MakeRightAngleTurns()
    {
        float half = (float)Math.Sqrt(0.5);
        float[] signs = [1f, -1f];
        var turns = new System.Collections.Generic.List<(float, float, float, float)>
        {
            (0, 0, 0, 1),
        };
        foreach (var sign in signs)
        {
            turns.Add((sign * half, 0, 0, half));
            turns.Add((0, sign * half, 0, half));
            turns.Add((0, 0, sign * half, half));
        }

        turns.Add((1, 0, 0, 0));
        turns.Add((0, 1, 0, 0));
        turns.Add((0, 0, 1, 0));
        foreach (var sign in signs)
        {
            turns.Add((half, sign * half, 0, 0));
            turns.Add((0, half, sign * half, 0));
            turns.Add((sign * half, 0, half, 0));
        }

        foreach (var sx in signs)
        {
            foreach (var sy in signs)
            {
                foreach (var sz in signs)
                {
                    turns.Add((sx * 0.5f, sy * 0.5f, sz * 0.5f, 0.5f));
                }
            }
        }

        return turns.ToArray();
    }

    private static Bounds BoundsOf(IEnumerable<OccluderPartDto> parts)
    {
        var bounds = default(Bounds);
        // Null parts or positions count as empty; positions are read as x, y, z triples and a
        // trailing one or two floats are ignored.
        foreach (OccluderPartDto part in parts ?? [])
        {
            float[] positions = part?.Positions ?? [];
            for (int i = 0; i + 2 < positions.Length; i += 3)
            {
                bounds.Add(positions[i], positions[i + 1], positions[i + 2]);
            }
        }

        return bounds;
    }

    /// <summary>
    /// A side tube along Z, capped both ways.
    /// </summary>
    private static (float[] positions, int[] triangles) Cylinder(float centreX, float centreY, float radius, float back, float front, int segments)
    {
        var positions = new System.Collections.Generic.List<float>();
        var triangles = new System.Collections.Generic.List<int>();
        // Ring vertex i is stored at the back as 2i and at the front as 2i + 1.
        for (int i = 0; i < segments; i++)
        {
            double angle = 2 * Math.PI * i / segments;
            float x = centreX + (radius * (float)Math.Cos(angle));
            float y = centreY + (radius * (float)Math.Sin(angle));
            positions.AddRange([x, y, back]);
            positions.AddRange([x, y, front]);
        }

        // The vertex at segments × 2 sits at the front Z and fans the front ring, the next sits at
        // the back Z and fans the back; 48 segments give 98 vertices and 192 triangles.
        int backCentre = segments * 2;
        int frontCentre = backCentre + 1;
        positions.AddRange([centreX, centreY, front]);
        positions.AddRange([centreX, centreY, back]);

        for (int i = 0; i < segments; i++)
        {
            // Wrapping the last segment to 0 closes the tube.
            int next = (i + 1) % segments;
            int backA = i * 2;
            int frontA = backA + 1;
            int backB = next * 2;
            int frontB = backB + 1;
            triangles.AddRange([backA, backB, frontA]);
            triangles.AddRange([backB, frontB, frontA]);
            triangles.AddRange([backCentre, frontA, frontB]);
            triangles.AddRange([frontCentre, backB, backA]);
        }

        return (positions.ToArray(), triangles.ToArray());
    }

    /// <summary>
    /// NaN goes to the low bound rather than passing through Math.Min and Math.Max.
    /// </summary>
    private static float Clamp(float value, float low, float high)
        => float.IsNaN(value) ? low : Math.Min(Math.Max(value, low), high);

    /// <summary>
    /// Unlike Clamp, a NaN lift becomes 0, not the low bound.
    /// </summary>
    public static float LiftOf(float lift) => float.IsNaN(lift) ? 0 : Math.Min(Math.Max(lift, -MaxLift), MaxLift);

    private struct Bounds
    {
        /// <summary>
        /// HasAny stays false until the first Add, which seeds every minimum and maximum from that
        /// point.
        /// </summary>
        public bool HasAny;
        public float MinX;
        public float MinY;
        public float MinZ;
        public float MaxX;
        public float MaxY;
        public float MaxZ;

        public void Add(float x, float y, float z)
        {
            if (!this.HasAny)
            {
                this.HasAny = true;
                this.MinX = this.MaxX = x;
                this.MinY = this.MaxY = y;
                this.MinZ = this.MaxZ = z;
                return;
            }

            this.MinX = Math.Min(this.MinX, x);
            this.MinY = Math.Min(this.MinY, y);
            this.MinZ = Math.Min(this.MinZ, z);
            this.MaxX = Math.Max(this.MaxX, x);
            this.MaxY = Math.Max(this.MaxY, y);
            this.MaxZ = Math.Max(this.MaxZ, z);
        }
    }
}
