using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Models;

namespace VelvoVo.ZenneLor.Core.Models
{
    /// <summary>
    /// One of the shapes a mesh ends up being taken in, and what's built from it.
    /// </summary>
    internal sealed class FbxMesh
    {
        public int Index;
        public int[] MaterialSlots;
        public ModelSkinDto Skin;
        public float[] BlendWeights;
    }

    /// <summary>
    /// The meshes a model is made of. A mesh is its points, the way they're joined up, the bones
    /// they hang off and the blend shapes they can be reshaped with, and that's the whole of what
    /// gets copied. The node it's worn from can be turned and moved about all it likes and the
    /// points don't care, so the turn belongs to the object and a mesh that's worn three times is
    /// stored once.
    /// </summary>
    internal sealed class FbxMeshes
    {
        private const int BonesPerVertex = 4;

        private readonly FbxScene _scene;
        private readonly ModelDto _model;
        private readonly Dictionary<(long Id, Vector3 Offset, Vector3 Turn, Vector3 Stretch), FbxMesh> _meshes =
            new Dictionary<(long, Vector3, Vector3, Vector3), FbxMesh>();

        public FbxMeshes(FbxScene scene, ModelDto model) { _scene = scene; _model = model; }

        /// <summary>
        /// The mesh a geometry node holds. The same one for every node it's worn from with the
        /// same geometric offset, turn and stretch, because those are baked into its points.
        /// </summary>
        public FbxMesh Read(FbxNode geometry, FbxProperties owner, FbxObjects objects)
        {
            var offset = owner.Vector("GeometricTranslation");
            var turn = owner.Vector("GeometricRotation");
            var stretch = owner.Vector("GeometricScaling", Vector3.One);

            var key = (geometry.Long(), offset, turn, stretch);
            if (_meshes.TryGetValue(key, out FbxMesh mesh)) return mesh;

            var placement = ModelMath.Matrix(offset, FbxPlacement.Turn(turn), stretch);
            mesh = Build(geometry, placement, objects);
            _meshes.Add(key, mesh);
            return mesh;
        }

        private FbxMesh Build(FbxNode geometry, Matrix4x4 offset, FbxObjects objects)
        {
            var vertices = ToVectors(geometry.Doubles("Vertices"));
            var toPoints = geometry.Ints("PolygonVertexIndex");
            if (vertices.Length == 0 || toPoints == null || toPoints.Length == 0) return null;

            var normals = new FbxLayer(geometry.Find("LayerElementNormal"), "Normals", "NormalsIndex", 3);
            var coordinates = new FbxLayer(geometry.Find("LayerElementUV"), "UV", "UVIndex", 2);
            var materials = new FbxLayer(geometry.Find("LayerElementMaterial"), null, "Materials", 1);
            var builder = new FbxMeshBuilder(vertices, normals, coordinates);

            int start = 0, polygon = 0;
            for (int i = 0; i < toPoints.Length; i++)
            {
                if (toPoints[i] >= 0) continue;

                int size = i - start + 1;
                if (size >= 3) builder.AddPolygon(toPoints, start, size, polygon, Math.Max(0, materials.IndexAt(start, 0, polygon)));
                start = i + 1;
                polygon++;
            }
            if (builder.Points.Count == 0) return null;

            var modelMesh = builder.ToMesh(FbxScene.NameOf(geometry), offset);
            var mesh = new FbxMesh();
            mesh.MaterialSlots = builder.MaterialSlots.ToArray();
            mesh.Skin = ReadSkin(geometry, builder.Points, modelMesh, objects);
            mesh.BlendWeights = ReadBlendShapes(geometry, builder.Points, modelMesh, offset);
            mesh.Index = _model.Meshes.Count;
            _model.Meshes.Add(modelMesh);
            return mesh;
        }

        private ModelSkinDto ReadSkin(FbxNode geometry, IReadOnlyList<int> points, ModelMeshDto mesh, FbxObjects objects)
        {
            var bones = new List<int>();
            var bindPoses = new List<Matrix4x4>();
            var worn = new Dictionary<int, List<(int Bone, double Weight)>>();

            foreach (FbxNode deformer in _scene.ChildrenOf(geometry.Long(), "Deformer").Where(item => item.Text(2) == "Skin"))
            foreach (FbxNode cluster in _scene.ChildrenOf(deformer.Long(), "Deformer").Where(item => item.Text(2) == "Cluster"))
            {
                int bone = _scene.ChildrenOf(cluster.Long(), "Model").Select(item => objects.IndexOf(item.Long())).FirstOrDefault(index => index >= 0);
                var transform = cluster.Doubles("Transform");
                var indexes = cluster.Ints("Indexes");
                var weights = cluster.Doubles("Weights");
                if (bone <= 0 || transform == null || transform.Length < 16 || indexes == null || weights == null) continue;

                for (int i = 0; i < Math.Min(indexes.Length, weights.Length); i++)
                {
                    if (weights[i] <= 0) continue;
                    if (!worn.TryGetValue(indexes[i], out List<(int, double)> dressing))
                        worn.Add(indexes[i], dressing = new List<(int, double)>());
                    dressing.Add((bones.Count, weights[i]));
                }
                bones.Add(bone);
                bindPoses.Add(ToMatrix(transform));
            }
            if (worn.Count == 0) return null;

            mesh.BoneIndices = new int[points.Count * BonesPerVertex];
            mesh.BoneWeights = new float[points.Count * BonesPerVertex];
            for (int i = 0; i < points.Count; i++)
            {
                // Points no cluster names get bone 0 at full weight, so that their weights
                // still add up to one.
                if (!worn.TryGetValue(points[i], out List<(int Bone, double Weight)> dressing)) { mesh.BoneWeights[i * BonesPerVertex] = 1; continue; }

                var kept = dressing.OrderByDescending(entry => entry.Weight).Take(BonesPerVertex).ToList();
                double total = kept.Sum(entry => entry.Weight);
                for (int j = 0; j < kept.Count; j++)
                {
                    mesh.BoneIndices[i * BonesPerVertex + j] = kept[j].Bone;
                    mesh.BoneWeights[i * BonesPerVertex + j] = (float)(kept[j].Weight / total);
                }
            }
            return new ModelSkinDto { Bones = bones.ToArray(), BindPoses = bindPoses.ToArray() };
        }

        /// <summary>
        /// The reshapes a mesh carries, each one the difference between the mesh and it being drawn
        /// in one of the shapes a tool can hold it in instead, plus the share of that shape it's
        /// drawn in. The share doesn't belong to the shape - the same one is worn at a third of its
        /// strength here and not at all somewhere else.
        /// </summary>
        private float[] ReadBlendShapes(FbxNode geometry, IReadOnlyList<int> points, ModelMeshDto mesh, Matrix4x4 offset)
        {
            var normalMatrix = ModelMath.NormalMatrix(offset);
            offset.Translation = Vector3.Zero;

            foreach (FbxNode channel in ChannelsOf(_scene, geometry))
            {
                FbxNode shape = _scene.ChildrenOf(channel.Long(), "Geometry").LastOrDefault();
                var indexes = shape?.Ints("Indexes") ?? Array.Empty<int>();
                var given = ToVectors(shape?.Doubles("Vertices"));
                var turns = ToVectors(shape?.Doubles("Normals"));

                var atGiven = new Dictionary<int, int>();
                for (int i = 0; i < Math.Min(indexes.Length, given.Length); i++) atGiven[indexes[i]] = i;
                bool hasTurns = turns.Length >= given.Length && turns.Any(turn => turn != Vector3.Zero);

                var where = new List<int>();
                var movesTo = new List<Vector3>();
                var turnsTo = new List<Vector3>();
                for (int i = 0; i < points.Count; i++)
                {
                    // Points it doesn't come near count as no difference at all.
                    if (!atGiven.TryGetValue(points[i], out int from)) continue;
                    if (given[from] == Vector3.Zero) continue;

                    where.Add(i);
                    movesTo.Add(Vector3.Transform(given[from], offset));
                    if (hasTurns) turnsTo.Add(Vector3.TransformNormal(turns[from], normalMatrix));
                }

                mesh.BlendShapes.Add(new ModelBlendShapeDto
                {
                    Name = FbxScene.NameOf(channel),
                    Vertices = where.ToArray(),
                    Positions = movesTo.ToArray(),
                    Normals = hasTurns ? turnsTo.ToArray() : null
                });
            }
            if (mesh.BlendShapes.Count == 0) return null;
            return ChannelsOf(_scene, geometry).Select(channel => (float)(WeightOf(channel) / 100)).ToArray();
        }

        /// <summary>
        /// How far the shape a channel leads to is worn, as a percentage.
        /// </summary>
        private static double WeightOf(FbxNode channel)
        {
            // An earlier writer kept that number on a line of its own rather than in the list.
            return new FbxProperties(channel.Find("Properties70")).Number("DeformPercent", channel.Find("DeformPercent")?.Number() ?? 0);
        }

        /// <summary>
        /// The channels a shape is split over, in the order the tool gave them.
        /// </summary>
        public static List<FbxNode> ChannelsOf(FbxScene scene, FbxNode geometry)
        {
            return scene.ChildrenOf(geometry.Long(), "Deformer")
                .Where(item => item.Text(2) == "BlendShape")
                .SelectMany(item => scene.ChildrenOf(item.Long(), "Deformer"))
                .Where(item => item.Text(2) == "BlendShapeChannel")
                .ToList();
        }

        private static Vector3[] ToVectors(double[] numbers)
        {
            var vectors = new Vector3[(numbers?.Length ?? 0) / 3];
            for (int i = 0; i < vectors.Length; i++)
                vectors[i] = new Vector3((float)numbers[i * 3], (float)numbers[i * 3 + 1], (float)numbers[i * 3 + 2]);
            return vectors;
        }

        /// <summary>Column by column, which is how the tool wrote it.</summary>
        private static Matrix4x4 ToMatrix(double[] m)
        {
            return new Matrix4x4(
                (float)m[0], (float)m[1], (float)m[2], (float)m[3],
                (float)m[4], (float)m[5], (float)m[6], (float)m[7],
                (float)m[8], (float)m[9], (float)m[10], (float)m[11],
                (float)m[12], (float)m[13], (float)m[14], (float)m[15]);
        }
    }

    /// <summary>
    /// A list of values given per polygon corner, per point or per polygon, either directly or
    /// through a table of indices. Which one it is is the number the description calls a mapping.
    /// </summary>
    internal sealed class FbxLayer
    {
        private readonly double[] _values;
        private readonly int[] _indices;
        private readonly string _mapping;
        private readonly int _size;

        public bool IsEmpty => _values == null || _values.Length < _size;

        public FbxLayer(FbxNode layer, string valuesName, string indicesName, int size)
        {
            _size = size;
            _mapping = layer?.Find("MappingInformationType")?.Text() ?? string.Empty;
            _values = valuesName == null ? null : layer?.Doubles(valuesName);
            bool hasTable = valuesName == null || (layer?.Find("ReferenceInformationType")?.Text() ?? string.Empty) != "Direct";
            _indices = hasTable ? layer?.Ints(indicesName) : null;
        }

        /// <summary>Where in <see cref="_values"/> the values to use for a corner are, -1 if there are none.</summary>
        public int IndexAt(int corner, int point, int polygon)
        {
            int position;
            switch (_mapping)
            {
                case "ByPolygonVertex": position = corner; break;
                case "ByVertice":
                case "ByVertex": position = point; break;
                case "ByPolygon": position = polygon; break;
                case "AllSame": position = 0; break;
                default: return -1;
            }
            if (_indices == null) return position;
            if (position >= _indices.Length) return -1;
            return _indices[position];
        }

        /// <summary>A normal, or a turn, at an index; zero past the end of the list.</summary>
        public Vector3 VectorAt(int index)
        {
            if (!IsInside(index)) return Vector3.Zero;
            return new Vector3((float)_values[index * 3], (float)_values[index * 3 + 1], (float)_values[index * 3 + 2]);
        }

        /// <summary>A place on the drawing at an index; zero past the end of the list.</summary>
        public Vector2 PairAt(int index)
        {
            if (!IsInside(index)) return Vector2.Zero;
            return new Vector2((float)_values[index * 2], (float)_values[index * 2 + 1]);
        }

        private bool IsInside(int index) { return index >= 0 && _values != null && (index + 1) * _size <= _values.Length; }
    }
}
