/*
 * Builds a ModelDto from a parsed glTF JSON document and its optional binary chunk, all in one
 * Read call. Read refuses files that require packed meshes. It then reads materials, then meshes,
 * then walks the node tree, then attaches skins, then animations. The order matters: nodes look up
 * meshes already read and their per-submesh material lists, and skins and animation channels look
 * up the node-to-object map that the walk builds. Textures are read only when a material first
 * points at one, and each image is read once. Results build up in the instance's fields.
 */
using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Models;
using Newtonsoft.Json.Linq;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>Reads a glTF scene into a model.</summary>
internal sealed class GltfScene
{
    /// <summary>
    /// glTF joint and weight attributes give four influences per vertex, so bone arrays are flat,
    /// with four entries per vertex.
    /// </summary>
    private const int BonesPerVertex = 4;

    /// <summary>
    /// Read throws only when one of these appears in extensionsRequired. If one is only listed as
    /// used, the file is still read.
    /// </summary>
    private static readonly string[] Unsupported =
        { "KHR_draco_mesh_compression", "EXT_meshopt_compression", "KHR_meshopt_compression" };

    private readonly JObject _json;
    private readonly GltfBuffers _buffers;
    private readonly IModelFolder _folder;
    private readonly ModelDto _model = new();
    /// <summary>
    /// Maps a glTF node index to its index in _model.Objects. AddNode fills it, and it also marks
    /// nodes already placed. Skins and animation channels use it to find their objects.
    /// </summary>
    private readonly Dictionary<int, int> _objects = new();
    /// <summary>
    /// Maps a glTF image index to a model texture index, or -1 when the image couldn't be read, so
    /// a failed image is not tried again.
    /// </summary>
    private readonly Dictionary<int, int> _images = new();
    /// <summary>
    /// Holds one array per mesh, in mesh order. Each array gives the material index, or -1, for
    /// every submesh of that joined mesh, and AddNode hands it to the objects that use the mesh.
    /// </summary>
    private readonly List<int[]> _partMaterials = new();

    public GltfScene(JObject json, byte[]? binary, IModelFolder folder)
    {
        _json = json;
        _folder = folder;
        _buffers = new GltfBuffers(json, binary, folder);
    }

    public ModelDto Read(string name)
    {
        foreach (string @extension in Unsupported)
        {
            // Only required extensions are checked, so a file that merely uses one of these still
            // loads.
            if (List(_json, "extensionsRequired").Any(@required => (string)@required == @extension))
                throw new ModelFormatException("Its meshes are packed in a way that isn't supported (" + @extension + ").");
        }

        _model.Name = name;
        // Object 0 is a root named after the model. Top-level nodes are added with Parent 0, so
        // the whole scene hangs below it.
        _model.Objects.Add(new ModelObjectDto { Name = name });
        foreach (JToken material in List(_json, "materials"))
            _model.Materials.Add(ReadMaterial((JObject)material));
        foreach (JToken mesh in List(_json, "meshes"))
            _model.Meshes.Add(ReadMesh((JObject)mesh));
        foreach (int root in Roots())
            AddNode(root, 0);
        // Skins are attached only after the walk, so joint nodes anywhere in the tree already have
        // object indices.
        foreach ((int node, int item) in _objects)
            AddSkin((JObject)_json["nodes"]![node]!, _model.Objects[item]);
        foreach (JToken animation in List(_json, "animations"))
            ReadAnimation((JObject)animation);
        return _model;
    }

    /// <summary>
    /// A missing or non-array property reads as an empty sequence, so optional glTF arrays need no
    /// null checks.
    /// </summary>
    private static IEnumerable<JToken> List(JToken? owner, string name) =>
        owner?[name] is JArray array ? array : Enumerable.Empty<JToken>();

    private IEnumerable<int> Roots()
    {
        // Uses the scene named by "scene", or scene 0. With no usable scene, every node that is no
        // one's child becomes a root. For example, with three nodes where node 0 lists child 2,
        // the roots are 0 and 1.
        JToken? scene = (_json["scenes"] as JArray)?.ElementAtOrDefault((int?)_json["scene"] ?? 0);
        if (scene != null)
            return List(scene, "nodes").Select(node => (int)node);
        var children = new HashSet<int>(
            List(_json, "nodes").SelectMany(node => List(node, "children")).Select(child => (int)child));
        return Enumerable.Range(0, List(_json, "nodes").Count()).Where(node => !children.Contains(node));
    }

    private void AddNode(int index, int parent)
    {
        // A node reached a second time, as a child of two parents or as both a root and a child,
        // keeps only its first placement. This also stops recursion on cycles.
        if (_objects.ContainsKey(index))
            return;
        JObject node = (JObject)_json["nodes"]![index]!;
        int mesh = (int?)node["mesh"] ?? -1;
        // An object keeps its mesh only when the joined mesh has positions. A mesh whose
        // primitives were all filtered out leaves an empty object.
        var item = new ModelObjectDto
        {
            Name = (string?)node["name"] ?? (mesh >= 0 ? _model.Meshes[mesh].Name : $"Node {index}"),
            Parent = parent,
            Mesh = mesh >= 0 && _model.Meshes[mesh].Positions.Length > 0 ? mesh : -1,
        };
        Place(item, node);
        if (item.Mesh >= 0)
        {
            var @file = (JObject)_json["meshes"]![mesh]!;
            // Weights on the node override the mesh's default weights.
            JToken? weights = node["weights"] ?? @file["weights"];
            int shapes = _model.Meshes[mesh].BlendShapes.Count;
            item.Materials = _partMaterials[mesh];
            // A missing weight entry becomes 0. For example, two weights for three shapes give
            // [w0, w1, 0].
            if (shapes > 0)
                item.BlendWeights = Enumerable.Range(0, shapes).Select(shape => (float?)(weights as JArray)?.ElementAtOrDefault(shape) ?? 0f).ToArray();
        }

        // The index is taken before Add and before recursing, so every child gets this object as
        // its parent.
        int added = _model.Objects.Count;
        _objects.Add(index, added);
        _model.Objects.Add(item);
        foreach (JToken child in List(node, "children"))
            AddNode((int)child, added);
    }

    /// <summary>
    /// A matrix takes precedence over translation, rotation and scale. glTF stores matrices
    /// column-major. Feeding those sixteen values in order to the row-major Matrix4x4 constructor
    /// gives the row-vector layout that System.Numerics uses, with the translation in M41 to M43.
    /// </summary>
    private static void Place(ModelObjectDto item, JObject node)
    {
        if (node["matrix"] is JArray matrix)
        {
            var numbers = matrix.Select(value => (float)value).ToArray();
            var trs = new Matrix4x4(numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5],
                numbers[6], numbers[7], numbers[8], numbers[9], numbers[10], numbers[11], numbers[12], numbers[13],
                numbers[14], numbers[15]);
            // When Decompose fails, for instance on shear, the object's transform fields stay as
            // they were initialised.
            if (Matrix4x4.Decompose(trs, out Vector3 size, out Quaternion turn, out Vector3 moved))
            {
                item.Position = moved;
                item.Rotation = Quaternion.Normalize(turn);
                item.Scale = size;
            }
            return;
        }
        item.Position = Vector(node["translation"], Vector3.Zero);
        item.Scale = Vector(node["scale"], Vector3.One);
        // With no rotation array, Rotation keeps its initial value. Translation and scale fall
        // back to zero and one.
        if (node["rotation"] is JArray turning)
            item.Rotation = Quaternion.Normalize(new Quaternion((float)turning[0], (float)turning[1], (float)turning[2], (float)turning[3]));
    }

    private static Vector3 Vector(JToken? token, Vector3 otherwise) =>
        token is JArray array ? new Vector3((float)array[0], (float)array[1], (float)array[2]) : otherwise;

    /// <summary>
    /// Skips nodes without a skin, objects without a mesh, and meshes without bone data. A joint
    /// node that the walk never reached maps to object 0. Inverse bind matrices are read as sixteen
    /// floats each, in the same order as node matrices, and are identity when absent.
    /// </summary>
    private void AddSkin(JObject node, ModelObjectDto item)
    {
        if ((int?)node["skin"] is not int skin || item.Mesh < 0 || _model.Meshes[item.Mesh].BoneIndices == null)
            return;
        JToken skinJson = _json["skins"]![skin]!;
        int[] bones = List(skinJson, "joints")
            .Select(joint => _objects.TryGetValue((int)joint, out int own) ? own : 0).ToArray();
        float[]? binds = skinJson["inverseBindMatrices"] != null ? _buffers.Floats((int)skinJson["inverseBindMatrices"]!) : null;
        var poses = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            poses[i] = binds == null ? Matrix4x4.Identity : new Matrix4x4(
                binds[i * 16], binds[i * 16 + 1], binds[i * 16 + 2], binds[i * 16 + 3],
                binds[i * 16 + 4], binds[i * 16 + 5], binds[i * 16 + 6], binds[i * 16 + 7],
                binds[i * 16 + 8], binds[i * 16 + 9], binds[i * 16 + 10], binds[i * 16 + 11],
                binds[i * 16 + 12], binds[i * 16 + 13], binds[i * 16 + 14], binds[i * 16 + 15]);
        }
        item.Skin = new ModelSkinDto { Bones = bones, BindPoses = poses };
    }

    /// <summary>
    /// Modes below 4 (points and lines) are dropped, as are primitives without positions. Modes 4,
    /// 5 and 6 are turned into triangle lists by Triangles.
    /// </summary>
    private static IEnumerable<JToken> Primitives(JObject mesh) =>
        List(mesh, "primitives").Where(primitive =>
            ((int?)primitive["mode"] ?? 4) >= 4 && primitive["attributes"]?["POSITION"] != null);

    /// <summary>
    /// Primitives whose key matches share one part, and each one adds a submesh over the shared
    /// vertices. The key is the JSON text of the attributes and targets plus the UV set. Indices
    /// join the key when normals are missing, because smooth normals are computed from the first
    /// primitive's triangles only.
    /// </summary>
    private ModelMeshDto ReadMesh(JObject file)
    {
        var parts = new List<ModelMeshDto>();
        var joined = new Dictionary<string, ModelMeshDto>(StringComparer.Ordinal);
        var materials = new Dictionary<ModelMeshDto, List<int>>();
        foreach (JObject primitive in Primitives(file).Cast<JObject>())
        {
            int uvSet = UvSetOf((int?)primitive["material"]);
            bool hasNormal = primitive["attributes"]?["NORMAL"] != null;

            var key = $"{uvSet} {primitive["attributes"]} {primitive["targets"]} {(hasNormal ? null : primitive["indices"])}";
            if (!joined.TryGetValue(key, out ModelMeshDto? part))
            {
                part = ReadPart(primitive, uvSet);
                joined.Add(key, part);
                parts.Add(part);
                materials[part] = new List<int>();
            }
            else
            {
                // A matching primitive adds only its triangles, checked against the part's
                // existing vertex count.
                part.Submeshes.Add(Triangles(primitive, part.Positions.Length));
            }
            materials[part].Add((int?)primitive["material"] ?? -1);
        }
        // Flattened in part order and then submesh order, the same order the submeshes are
        // appended below, so material i belongs to submesh i.
        _partMaterials.Add(parts.SelectMany(part => materials[part]).ToArray());

        int vertices = parts.Sum(part => part.Positions.Length);
        var joinedMesh = new ModelMeshDto
        {
            Name = (string?)file["name"] ?? "Mesh",
            Positions = parts.SelectMany(part => part.Positions).ToArray(),
            Normals = parts.SelectMany(part => part.Normals).ToArray(),
            Uvs = Join(parts, part => part.Uvs, Vector2.Zero),
            Colours = Join(parts, part => part.Colours, Vector4.One),
        };
        // Bone arrays exist when any part has bones. Parts without bones leave their range as
        // index 0 with weight 0.
        if (parts.Any(part => part.BoneIndices != null))
        {
            joinedMesh.BoneIndices = new int[vertices * BonesPerVertex];
            joinedMesh.BoneWeights = new float[vertices * BonesPerVertex];
        }
        List<string?> shapeNames = List(file["extras"], "targetNames").Select(shape => (string?)shape).ToList();
        int at = 0;
        foreach (ModelMeshDto part in parts)
        {
            int offset = at;
            // Each part's indices shift by the vertices that come before it. For example, with
            // parts of 10 and 6 vertices, the second part's vertex 0 becomes 10.
            joinedMesh.Submeshes.AddRange(part.Submeshes.Select(triangles => Array.ConvertAll(triangles, vertex => vertex + offset)));
            part.BoneIndices?.CopyTo(joinedMesh.BoneIndices!, at * BonesPerVertex);
            part.BoneWeights?.CopyTo(joinedMesh.BoneWeights!, at * BonesPerVertex);
            for (int shape = 0; shape < part.BlendShapes.Count; shape++)
            {
                // Shapes are matched across parts by position. A shape is created the first time
                // any part reaches that index, named from the mesh's targetNames or else "Shape
                // n".
                if (shape == joinedMesh.BlendShapes.Count)
                    joinedMesh.BlendShapes.Add(new ModelBlendShapeDto
                    {
                        Name = shape < shapeNames.Count ? shapeNames[shape]! : $"Shape {shape + 1}",
                        Vertices = Array.Empty<int>(),
                        Positions = Array.Empty<Vector3>(),
                    });
                Append(joinedMesh.BlendShapes[shape], part.BlendShapes[shape], at);
            }
            at += part.Positions.Length;
        }
        return joinedMesh;
    }

    /// <summary>
    /// Returns null when no part has the attribute. Otherwise a part without it is padded with one
    /// default per vertex, so the array lines up with Positions. For example, a 6-vertex part with
    /// no UVs adds six zero vectors.
    /// </summary>
    private static T[]? Join<T>(List<ModelMeshDto> parts, Func<ModelMeshDto, T[]?> values, T otherwise) =>
        parts.All(part => values(part) == null) ? null : parts.SelectMany(part => values(part) ?? Enumerable.Repeat(otherwise, part.Positions.Length)).ToArray();

    /// <summary>
    /// Combines the sparse entries of two shapes and offsets the part's vertex indices. When only
    /// one side has normal deltas, the other side is padded with zero vectors, so Normals stays the
    /// same length as Vertices.
    /// </summary>
    private static void Append(ModelBlendShapeDto shape, ModelBlendShapeDto part, int firstVertex)
    {
        Vector3[]? normals = shape.Normals != null || part.Normals != null
            ? (shape.Normals ?? new Vector3[shape.Vertices.Length]).Concat(part.Normals ?? new Vector3[part.Vertices.Length]).ToArray()
            : null;
        shape.Vertices = shape.Vertices.Concat(part.Vertices.Select(vertex => vertex + firstVertex)).ToArray();
        shape.Positions = shape.Positions.Concat(part.Positions).ToArray();
        shape.Normals = normals;
    }

    private ModelMeshDto ReadPart(JObject primitive, int uvSet)
    {
        var attributes = (JObject)primitive["attributes"]!;
        Vector3[] positions = Vectors((int)attributes["POSITION"]!);
        int[] triangles = Triangles(primitive, positions.Length);
        var part = new ModelMeshDto { Positions = positions };
        part.Submeshes.Add(triangles);
        // Without a NORMAL attribute, normals are smoothed from this primitive's triangles alone.
        part.Normals = attributes["NORMAL"] != null ? Vectors((int)attributes["NORMAL"]!) : ModelMath.SmoothNormals(positions, part.Submeshes);
        // Uses the material's UV set when this primitive has it, and otherwise falls back to set
        // 0.
        JToken? texture = attributes[$"TEXCOORD_{uvSet}"] ?? attributes["TEXCOORD_0"];
        if (texture != null)
        {
            float[] uvs = _buffers.Floats((int)texture);
            part.Uvs = new Vector2[positions.Length];
            // The V coordinate is flipped (1 - v). For example, v 0.25 becomes 0.75.
            for (int i = 0; i < part.Uvs.Length; i++)
                part.Uvs[i] = new Vector2(uvs[i * 2], 1 - uvs[i * 2 + 1]);
        }
        if (attributes["COLOR_0"] != null)
        {
            float[] colours = _buffers.Floats((int)attributes["COLOR_0"]!);
            // The component count comes from the size ratio. For example, 40 floats for 10
            // vertices gives 4 (RGBA), and 30 floats gives 3, with alpha set to 1.
            int channels = colours.Length / Math.Max(1, positions.Length);
            part.Colours = new Vector4[positions.Length];
            for (int i = 0; i < part.Colours.Length; i++)
                part.Colours[i] = new Vector4(colours[i * channels], colours[i * channels + 1],
                    colours[i * channels + 2], channels > 3 ? colours[i * channels + 3] : 1);
        }
        if (attributes["JOINTS_0"] != null && attributes["WEIGHTS_0"] != null)
        {
            // Joint indices come back as floats and are truncated to ints.
            part.BoneIndices = Array.ConvertAll(_buffers.Floats((int)attributes["JOINTS_0"]!), value => (int)value);
            part.BoneWeights = _buffers.Floats((int)attributes["WEIGHTS_0"]!);
            Balance(part.BoneWeights);
        }
        foreach (JToken shape in List(primitive, "targets"))
            part.BlendShapes.Add(ReadShape(shape, positions.Length));
        return part;
    }

    /// <summary>
    /// Scales each group of four weights to sum to 1. For example, 2, 1, 1, 0 becomes 0.5, 0.25,
    /// 0.25, 0. A group summing to zero or less gets its first weight set to 1. A trailing group of
    /// fewer than four is left alone.
    /// </summary>
    private static void Balance(float[] weights)
    {
        for (int i = 0; i + BonesPerVertex <= weights.Length; i += BonesPerVertex)
        {
            float sum = weights[i] + weights[i + 1] + weights[i + 2] + weights[i + 3];
            if (sum <= 0)
                weights[i] = 1;
            else
                for (int j = 0; j < BonesPerVertex; j++)
                    weights[i + j] /= sum;
        }
    }

    /// <summary>
    /// Keeps only vertices whose position delta is non-zero, and keeps normal deltas just for those
    /// vertices. A target without POSITION yields an empty shape.
    /// </summary>
    private ModelBlendShapeDto ReadShape(JToken target, int count)
    {
        Vector3[] moves = target["POSITION"] != null ? Vectors((int)target["POSITION"]!) : new Vector3[count];
        Vector3[]? turns = target["NORMAL"] != null ? Vectors((int)target["NORMAL"]!) : null;
        int[] changed = Enumerable.Range(0, count).Where(vertex => moves[vertex] != Vector3.Zero).ToArray();
        return new ModelBlendShapeDto
        {
            Vertices = changed,
            Positions = Array.ConvertAll(changed, vertex => moves[vertex]),
            Normals = turns != null ? Array.ConvertAll(changed, vertex => turns[vertex]) : null,
        };
    }

    /// <summary>
    /// Groups floats in threes. Any leftover floats beyond a multiple of three are dropped.
    /// </summary>
    private Vector3[] Vectors(int accessor)
    {
        float[] values = _buffers.Floats(accessor);
        var vectors = new Vector3[values.Length / 3];
        for (int i = 0; i < vectors.Length; i++)
            vectors[i] = new Vector3(values[i * 3], values[i * 3 + 1], values[i * 3 + 2]);
        return vectors;
    }

    /// <summary>
    /// Without indices, vertices are taken in order. Any index outside the vertex range throws. For
    /// lists, an incomplete last triangle is trimmed, so 7 indices become 6.
    /// </summary>
    private int[] Triangles(JObject primitive, int vertexCount)
    {
        int[] indices = primitive["indices"] != null ? _buffers.Indices((int)primitive["indices"]!) : Enumerable.Range(0, vertexCount).ToArray();
        if (indices.Any(index => index < 0 || index >= vertexCount))
            throw new ModelFormatException("The glTF file is damaged: a triangle has a vertex that isn't there.");
        int mode = (int?)primitive["mode"] ?? 4;
        if (mode == 4)
            return indices.Length % 3 == 0 ? indices : indices.Take(indices.Length / 3 * 3).ToArray();
        var triangles = new List<int>();
        for (int i = 2; i < indices.Length; i++)
        {
            // For strips, odd triangles swap their last two corners to keep the winding the same.
            // Strip 0,1,2,3 gives (0,1,2) and (1,3,2), while fan 0,1,2,3 gives (0,1,2) and
            // (0,2,3).
            bool isStrip = mode == 5;
            triangles.Add(isStrip ? indices[i - 2] : indices[0]);
            triangles.Add(isStrip && i % 2 == 1 ? indices[i] : indices[i - 1]);
            triangles.Add(isStrip && i % 2 == 1 ? indices[i - 1] : indices[i]);
        }
        return [.. triangles];
    }

    /// <summary>
    /// Takes the UV set of the first texture present among base colour, normal and
    /// metallic-roughness. With no material, or no such texture, it is set 0.
    /// </summary>
    private int UvSetOf(int? material)
    {
        JToken? file = material == null ? null : (_json["materials"] as JArray)?.ElementAtOrDefault(material.Value);
        return UvSetOf(ColourTextureOf(file) ?? file?["normalTexture"] ?? file?["pbrMetallicRoughness"]?["metallicRoughnessTexture"]);
    }

    /// <summary>
    /// The texture-transform extension's texCoord overrides the texture's own.
    /// </summary>
    private static int UvSetOf(JToken? texture) =>
        (int?)texture?["extensions"]?["KHR_texture_transform"]?["texCoord"] ?? (int?)texture?["texCoord"] ?? 0;

    /// <summary>
    /// Base colour texture first, then the specular-glossiness diffuse texture.
    /// </summary>
    private static JToken? ColourTextureOf(JToken? material) =>
        material?["pbrMetallicRoughness"]?["baseColorTexture"] ?? SpecularOf(material)?["diffuseTexture"];

    private static JToken? SpecularOf(JToken? material) =>
        material?["extensions"]?["KHR_materials_pbrSpecularGlossiness"];

    private ModelMaterialDto ReadMaterial(JObject file)
    {
        JToken? metallic = file["pbrMetallicRoughness"];
        JToken? specular = SpecularOf(file);
        // A material has a single UV set, and Point skips any map that uses a different one.
        int uvSet = UvSetOf(ColourTextureOf(file) ?? file["normalTexture"] ?? metallic?["metallicRoughnessTexture"]);
        var material = new ModelMaterialDto
        {
            Name = (string?)file["name"] ?? $"Material {_model.Materials.Count + 1}",
            Metallic = (float?)metallic?["metallicFactor"] ?? 1,
            Roughness = (float?)metallic?["roughnessFactor"] ?? 1,
            Emission = Vector(file["emissiveFactor"], Vector3.Zero) * ((float?)file["extensions"]?["KHR_materials_emissive_strength"]?["emissiveStrength"] ?? 1),
            NormalScale = (float?)file["normalTexture"]?["scale"] ?? 1,
            OcclusionStrength = (float?)file["occlusionTexture"]?["strength"] ?? 1,
            Cutoff = (float?)file["alphaCutoff"] ?? 0.5f,
            IsDoubleSided = (bool?)file["doubleSided"] ?? false,
            IsUnlit = file["extensions"]?["KHR_materials_unlit"] != null,
        };
        // Any other or missing alphaMode counts as opaque.
        material.Alpha = (string?)file["alphaMode"] switch { "BLEND" => ModelAlpha.Blend, "MASK" => ModelAlpha.Cutout, _ => ModelAlpha.Opaque };
        // Base colour comes first, then the specular-glossiness diffuse factor. RGB pass through
        // ModelMath.ToSrgb, and alpha is kept unchanged.
        if ((metallic?["baseColorFactor"] ?? specular?["diffuseFactor"]) is JArray colour)
            material.Colour = new Vector4(ModelMath.ToSrgb((float)colour[0]), ModelMath.ToSrgb((float)colour[1]), ModelMath.ToSrgb((float)colour[2]), (float)colour[3]);
        Point(ModelMapKind.Colour, ColourTextureOf(file));
        Point(ModelMapKind.Normal, file["normalTexture"]);
        // glTF packs metallic into blue and roughness into green of the same texture.
        Point(ModelMapKind.Metallic, metallic?["metallicRoughnessTexture"], ModelChannel.Blue);
        Point(ModelMapKind.Roughness, metallic?["metallicRoughnessTexture"], ModelChannel.Green);
        Point(ModelMapKind.Occlusion, file["occlusionTexture"]);
        Point(ModelMapKind.Emission, file["emissiveTexture"]);
        // A map is stored only when the reference uses the material's UV set and its texture
        // resolves to a model texture.
        void Point(ModelMapKind kind, JToken? reference, ModelChannel channel = ModelChannel.Red, bool isInverted = false)
        {
            if (reference == null || UvSetOf(reference) != uvSet)
                return;
            if (TextureOf((int?)reference["index"] ?? -1) is int own && own >= 0)
                material.Maps[kind] = new ModelMapDto { Texture = own, Channel = channel, IsInverted = isInverted };
        }
        // Under specular-glossiness, roughness is one minus glossiness: glossiness 0.8 gives 0.2.
        // The map is the inverted alpha channel of the specular-glossiness texture.
        if (specular != null)
        {
            material.Metallic = 0;
            material.Roughness = 1 - ((float?)specular["glossinessFactor"] ?? 1);
            Point(ModelMapKind.Roughness, specular["specularGlossinessTexture"], ModelChannel.Alpha, isInverted: true);
            if (material.Maps.ContainsKey(ModelMapKind.Roughness))
                material.Roughness = 1; // The level comes from the map alone.
        }
        // Tiling is read only from the colour or normal texture's transform.
        ReadTiling(material, ColourTextureOf(file) ?? file["normalTexture"]);
        // Extras written by GltfWriter can override the standard maps.
        ReadOwn(material, file["extras"]?[GltfWriter.ExtrasKey] as JObject);
        return material;
    }

    /// <summary>
    /// Without a scale, Tiling keeps its current value. The offset is flipped to match the flipped
    /// V: scale (2,2) with offset (0,0.25) gives an Offset of (0,-1.25).
    /// </summary>
    private static void ReadTiling(ModelMaterialDto material, JToken? reference)
    {
        JToken? transform = reference?["extensions"]?["KHR_texture_transform"];
        if (transform == null)
            return;
        if (transform["scale"] is JArray scale)
            material.Tiling = new Vector2((float)scale[0], (float)scale[1]);
        Vector2 move = transform["offset"] is JArray shift ? new Vector2((float)shift[0], (float)shift[1]) : Vector2.Zero;
        material.Offset = new Vector2(move.X, 1 - material.Tiling.Y - move.Y);
    }

    /// <summary>
    /// For each kind stored in extras, the standard map is removed first. So an entry whose texture
    /// doesn't resolve leaves that kind with no map.
    /// </summary>
    private void ReadOwn(ModelMaterialDto material, JObject? own)
    {
        if (own == null)
            return;
        foreach (ModelMapKind kind in new[] { ModelMapKind.Normal, ModelMapKind.Metallic, ModelMapKind.Roughness, ModelMapKind.Occlusion })
        {
            if (own[GltfWriter.NameOf(kind)] is JObject map)
            {
                material.Maps.Remove(kind);
                if (TextureOf((int?)map["texture"] ?? -1) is int texture && texture >= 0)
                    material.Maps[kind] = new ModelMapDto { Texture = texture, Channel = (ModelChannel?)(int?)map["channel"] ?? ModelChannel.Red, IsInverted = (bool?)map["inverted"] ?? false };
            }
        }
    }

    /// <summary>
    /// Goes from texture index to source image to model texture. It returns -1 for a negative
    /// index, a missing texture or a missing source, and caches failures too.
    /// </summary>
    private int TextureOf(int index)
    {
        int? source = (int?)((_json["textures"] as JArray)?.ElementAtOrDefault(index)?["source"]);
        if (index < 0 || source == null)
            return -1;
        if (_images.TryGetValue(source.Value, out int ready))
            return ready;
        ModelTextureDto? texture = ReadImage((JObject)_json["images"]![source.Value]!, source.Value);
        int own = texture != null ? _model.Textures.Count : -1;
        if (texture != null)
            _model.Textures.Add(texture);
        _images.Add(source.Value, own);
        return own;
    }

    private ModelTextureDto? ReadImage(JObject image, int index)
    {
        string? location = (string?)image["uri"];
        // An image counts as embedded when it has no uri, which means it uses a bufferView, or
        // when its uri is a data: URI.
        bool inFile = location == null || location.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
        string name = (string?)image["name"]
            ?? (inFile ? $"Texture {index + 1}" : ModelImages.NameOf(Uri.UnescapeDataString(location!)));
        if (!inFile)
        {
            string? found = _folder.Find(Uri.UnescapeDataString(location!));
            if (found != null && ModelImages.IsReadable(found))
                return new ModelTextureDto { Name = name, Path = found };
            // Unreadable external images are recorded by file name, and embedded ones by texture
            // name.
            _model.MissingTextures.Add(Path.GetFileName(Uri.UnescapeDataString(location!)));
            return null;
        }
        byte[] bytes = location != null ? GltfBuffers.FromDataUri(location) : _buffers.View((int)image["bufferView"]!);
        if (ModelImages.IsReadable(bytes, null))
            return new ModelTextureDto { Name = name, Bytes = bytes };
        _model.MissingTextures.Add(name);
        return null;
    }

    /// <summary>
    /// Channels that target nodes the walk never reached are skipped. Animations left with no
    /// tracks are dropped, so default names count only the animations kept.
    /// </summary>
    private void ReadAnimation(JObject file)
    {
        var animation = new ModelAnimationDto
        {
            Name = (string?)file["name"] ?? $"Animation {_model.Animations.Count + 1}",
        };
        foreach (JToken channel in List(file, "channels"))
        {
            int? node = (int?)channel["target"]?["node"];
            if (node == null || !_objects.TryGetValue(node.Value, out int target))
                continue;
            JToken sampler = file["samplers"]![(int)channel["sampler"]!]!;
            float[] times = _buffers.Floats((int)sampler["input"]!);
            float[] values = _buffers.Floats((int)sampler["output"]!);
            string? mode = (string?)sampler["interpolation"];
            if (mode == "CUBICSPLINE")
                values = WithoutSlopes(values, times.Length);
            AddTracks(animation, target, (string?)channel["target"]!["path"], times, values, mode == "STEP");
        }
        if (animation.Tracks.Count == 0)
            return;
        // When the first key is after zero, every track is shifted to start at zero. For example,
        // keys from 1 to 3 become 0 to 2, with Duration 2.
        animation.Duration = animation.Tracks.Max(track => track.Times[^1]);
        float start = animation.Tracks.Min(track => track.Times[0]);
        if (start > 0)
        {
            foreach (ModelTrackDto track in animation.Tracks)
                track.Times = Array.ConvertAll(track.Times, time => time - start);
            animation.Duration -= start;
        }
        _model.Animations.Add(animation);
    }

    /// <summary>
    /// Cubic-spline output stores an in-tangent, a value and an out-tangent per key, and only the
    /// values are kept. For example, 2 keys of vec3 give 18 floats, width 3, copied from offsets 3
    /// and 12.
    /// </summary>
    private static float[] WithoutSlopes(float[] values, int keys)
    {
        int width = values.Length / Math.Max(1, keys * 3);
        var kept = new float[keys * width];
        for (int i = 0; i < keys; i++)
            Array.Copy(values, (i * 3 + 1) * width, kept, i * width, width);
        return kept;
    }

    /// <summary>
    /// Morph weights are interleaved per key and are split into one track per shape. For example,
    /// with 2 shapes and 3 keys, [a0,b0,a1,b1,a2,b2] gives shape 0 a0,a1,a2. An unknown path adds
    /// no track.
    /// </summary>
    private void AddTracks(ModelAnimationDto animation, int target, string? path, float[] times, float[] values, bool isStepped)
    {
        if (times.Length == 0)
            return;
        if (path == "weights")
        {
            int shapes = values.Length / times.Length;
            for (int shape = 0; shape < shapes; shape++)
            {
                var own = new float[times.Length];
                for (int i = 0; i < own.Length; i++)
                    own[i] = values[i * shapes + shape];
                Track(ModelTrackTarget.BlendShape, own, shape);
            }
        }
        if (path == "translation")
            Track(ModelTrackTarget.Position, values, 0);
        if (path == "rotation")
            Track(ModelTrackTarget.Rotation, Continuous(values), 0);
        if (path == "scale")
            Track(ModelTrackTarget.Scale, values, 0);
        void Track(ModelTrackTarget kind, float[] own, int shape) =>
            animation.Tracks.Add(new ModelTrackDto { Object = target, Target = kind, BlendShape = shape, Times = times, Values = own, IsStepped = isStepped });
    }

    /// <summary>
    /// Works in place, flipping each quaternion whose dot product with the previous (already
    /// adjusted) one is negative, or is NaN. Since q and -q give the same rotation, this keeps
    /// neighbouring keys in the same hemisphere for interpolation.
    /// </summary>
    private static float[] Continuous(float[] values)
    {
        for (int i = 4; i + 4 <= values.Length; i += 4)
        {
            float dot = values[i] * values[i - 4] + values[i + 1] * values[i - 3] + values[i + 2] * values[i - 2] + values[i + 3] * values[i - 1];
            if (!(dot >= 0))
                for (int j = 0; j < 4; j++)
                    values[i + j] = -values[i + j];
        }
        return values;
    }
}
