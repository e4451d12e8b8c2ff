// Stand-in for Unity's UnityEngine.Mesh, MeshFilter and the renderers (Unity is not on this machine). They hold data and draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };
        private readonly List<string> _blendShapes = new List<string>();

        public Vector3[] vertices { get; set; } = new Vector3[0];

        private Vector3[] _normals = new Vector3[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        public Vector2[] uv2 { get; set; } = new Vector2[0];

        private Color[] _colors = new Color[0];

        public Bounds bounds { get; set; }

        public IndexFormat indexFormat { get; set; }

        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];

        public int blendShapeCount => _blendShapes.Count;

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add(new int[0]);
                }
                if (value >= 0 && _subMeshes.Count > value)
                {
                    _subMeshes.RemoveRange(value, _subMeshes.Count - value);
                }
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in _subMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                _subMeshes.Clear();
                _subMeshes.Add((int[])value.Clone());
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetVertices(Vector3[] inVertices) => vertices = (Vector3[])inVertices.Clone();

        public void SetVertices(Vector3[] inVertices, int start, int length) => vertices = inVertices[start..(start + length)];

        public void SetNormals(Vector3[] inNormals) => _normals = (Vector3[])inNormals.Clone();

        /// <summary>
        /// Only channels 0 and 1 are kept; any other channel is silently dropped, while Unity
        /// stores UVs for channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel == 0)
            {
                uv = (Vector2[])uvs.Clone();
            }
            else if (channel == 1)
            {
                uv2 = (Vector2[])uvs.Clone();
            }
        }

        public void SetColors(Color[] inColors) => _colors = (Color[])inColors.Clone();

        public void SetTriangles(List<int> indices, int submesh) => SetTriangles(indices.ToArray(), submesh);

        /// <summary>
        /// Indices are stored without being checked against the vertex count, unlike Unity, which
        /// rejects out-of-range indices with an error.
        /// </summary>
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds = true)
        {
            subMeshCount = System.Math.Max(subMeshCount, submesh + 1);
            _subMeshes[submesh] = (int[])indices.Clone();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        /// <summary>
        /// Only the shape name is recorded; the frame weight and the deltas are dropped, and
        /// another frame for a known name adds nothing, whereas Unity stores each frame's data.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!_blendShapes.Contains(shapeName))
            {
                _blendShapes.Add(shapeName);
            }
        }

        public string GetBlendShapeName(int shapeIndex) => _blendShapes[shapeIndex];

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        /// <summary>
        /// Leaves the normals as they were, unlike Unity, which computes them from the triangles.
        /// </summary>
        public void RecalculateNormals()
        {
        }

        /// <summary>
        /// Does nothing, while Unity computes tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents()
        {
        }

        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            _normals = new Vector3[0];
            uv = new Vector2[0];
            uv2 = new Vector2[0];
            _colors = new Color[0];
            boneWeights = new BoneWeight[0];
            bindposes = new Matrix4x4[0];
            _blendShapes.Clear();
            triangles = new int[0];
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }

        public int boneIndex1 { get; set; }

        public int boneIndex2 { get; set; }

        public int boneIndex3 { get; set; }

        public float weight0 { get; set; }

        public float weight1 { get; set; }

        public float weight2 { get; set; }

        public float weight3 { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // As in Unity, reading it gives the filter a new mesh when it has none.
        public Mesh mesh
        {
            get => sharedMesh ??= new Mesh();
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _ownsMaterials;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                _materials = new[] { value };
                _ownsMaterials = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = (Material[])(value ?? new Material[0]).Clone();
                _ownsMaterials = false;
            }
        }

        // As in Unity, the first read gives this renderer its own copies of its materials.
        public Material[] materials
        {
            get
            {
                if (!_ownsMaterials)
                {
                    _ownsMaterials = true;
                    _materials = System.Array.ConvertAll(_materials, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" });
                }
                return (Material[])_materials.Clone();
            }
        }

        public Material material => materials.Length > 0 ? materials[0] : null;

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        // World-space box of the renderer's mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + corner));
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }

        public Transform[] bones { get; set; } = new Transform[0];

        public bool updateWhenOffscreen { get; set; }

        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;
    }
}
