using VelvoVo.ZenneLor.Contracts.Models;
using System.Linq;
using System.Numerics;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>Builds the mesh ZENNELOR understands out of FBX polygons and their corners.</summary>
internal sealed class FbxMeshBuilder
{
    readonly Vector3[] _points;
    readonly FbxLayer _normalLayer;
    readonly FbxLayer _uvLayer;
    readonly Dictionary<(int Point, Vector3 Normal, Vector2 Uv), int> _vertices = new();
    readonly List<Vector3> _normals = new();
    readonly List<Vector2> _uvs = new();
    readonly SortedDictionary<int, List<int>> _triangles = new();

    /// <summary>The mesh's vertices, as the indices of the file's points they were taken from.</summary>
    public List<int> Points { get; } = new();

    /// <summary>The material slots the mesh's polygons reference, in ascending order.</summary>
    public IEnumerable<int> MaterialSlots => _triangles.Keys;

    public FbxMeshBuilder(Vector3[] points, FbxLayer normals, FbxLayer uvs)
    {
        _points = points;
        _normalLayer = normals;
        _uvLayer = uvs;
    }

    /// <summary>Adds a polygon of <paramref name="count"/> corners, starting at <paramref name="first"/> in the corner array.</summary>
    public void AddPolygon(int[] corners, int first, int count, int polygon, int materialSlot)
    {
        // Each corner holds the index of a point (the polygon's last corner stores it
        // complemented, as a negative number), and every corner has its own normal and texture
        // coordinate, so one point can become several vertices where faces with different
        // normals or texture coordinates meet
        var vertices = new int[count];
        for (int corner = 0; corner < count; corner++)
        {
            int index = first + corner;
            int point = corners[index] < 0 ? ~corners[index] : corners[index];
            if (point >= _points.Length)
                throw new ModelFormatException("The FBX file is damaged: a polygon has a point that isn't there.");

            var normal = _normalLayer.IsEmpty ? Vector3.Zero : _normalLayer.VectorAt(_normalLayer.IndexAt(index, point, polygon));
            var uv = _uvLayer.IsEmpty ? Vector2.Zero : _uvLayer.PairAt(_uvLayer.IndexAt(index, point, polygon));
            vertices[corner] = VertexOf(point, normal, uv);
        }

        if (!_triangles.TryGetValue(materialSlot, out var triangles))
        {
            triangles = new List<int>();
            _triangles.Add(materialSlot, triangles);
        }
        AddTriangles(vertices, triangles);
    }

    int VertexOf(int point, Vector3 normal, Vector2 uv)
    {
        if (_vertices.TryGetValue((point, normal, uv), out int found))
            return found;

        int vertex = Points.Count;
        _vertices.Add((point, normal, uv), vertex);
        Points.Add(point);
        _normals.Add(normal);
        _uvs.Add(uv);
        return vertex;
    }

    /// <summary>FBX stores whole polygons, ZENNELOR only triangles — so a polygon is cut into triangles that stay on its own surface.</summary>
    void AddTriangles(int[] vertices, List<int> triangles)
    {
        if (vertices.Length == 3)
        {
            triangles.AddRange(vertices);
            return;
        }

        // Ear clipping: a corner whose triangle turns the polygon's way and holds no other
        // corner is cut off, until a single triangle is left
        var remaining = vertices.ToList();
        var facing = FacingOf(vertices);
        while (remaining.Count > 3)
        {
            int corner = 0;
            for (int i = 0; i < remaining.Count; i++)
            {
                if (IsEar(remaining, i, facing))
                {
                    corner = i;
                    break;
                }
            }

            triangles.Add(remaining[(corner + remaining.Count - 1) % remaining.Count]);
            triangles.Add(remaining[corner]);
            triangles.Add(remaining[(corner + 1) % remaining.Count]);
            remaining.RemoveAt(corner);
        }
        triangles.AddRange(remaining);
    }

    Vector3 FacingOf(int[] vertices)
    {
        // Newell's formula: the normal of the plane the polygon's corners are spread over
        var normal = Vector3.Zero;
        for (int i = 0; i < vertices.Length; i++)
            normal += Vector3.Cross(PointOf(vertices[i]), PointOf(vertices[(i + 1) % vertices.Length]));
        return normal;
    }

    bool IsEar(List<int> polygon, int corner, Vector3 facing)
    {
        var before = PointOf(polygon[(corner + polygon.Count - 1) % polygon.Count]);
        var vertex = PointOf(polygon[corner]);
        var after = PointOf(polygon[(corner + 1) % polygon.Count]);
        if (Vector3.Dot(Vector3.Cross(vertex - before, after - vertex), facing) <= 0) return false;

        for (int i = 0; i < polygon.Count - 3; i++)
            if (IsInside(PointOf(polygon[(corner + 2 + i) % polygon.Count]), before, vertex, after, facing))
                return false;
        return true;
    }

    static bool IsInside(Vector3 point, Vector3 a, Vector3 b, Vector3 c, Vector3 facing) =>
        // A corner on the edge of the triangle counts as inside, so such an ear is not cut
        Vector3.Dot(Vector3.Cross(b - a, point - a), facing) >= 0
        && Vector3.Dot(Vector3.Cross(c - b, point - b), facing) >= 0
        && Vector3.Dot(Vector3.Cross(a - c, point - c), facing) >= 0;

    Vector3 PointOf(int vertex) => _points[Points[vertex]];

    /// <summary>Lays the mesh out with the given offset applied to its positions and normals.</summary>
    public ModelMeshDto ToMesh(string name, Matrix4x4 offset)
    {
        var normalOffset = ModelMath.NormalMatrix(offset);
        var mesh = new ModelMeshDto
        {
            Name = name,
            Positions = Points.Select(point => Vector3.Transform(_points[point], offset)).ToArray(),
            Uvs = _uvLayer.IsEmpty ? null : _uvs.ToArray(),
            Submeshes = _triangles.Values.Select(list => list.ToArray()).ToList()
        };

        // A mirroring offset turns the triangles inside out, so their winding is reversed
        if (offset.GetDeterminant() < 0)
            mesh.Submeshes.ForEach(Array.Reverse);

        // Without a normal layer the normals are smoothed from the positions
        mesh.Normals = _normalLayer.IsEmpty
            ? ModelMath.SmoothNormals(mesh.Positions, mesh.Submeshes, Points.ToArray())
            : _normals.Select(normal => ModelMath.Normalized(Vector3.TransformNormal(normal, normalOffset))).ToArray();
        return mesh;
    }
}
