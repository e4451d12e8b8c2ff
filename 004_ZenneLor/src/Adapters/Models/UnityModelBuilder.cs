/*
 * Turns an engine-neutral model description into a Unity object hierarchy. A file path is read and
 * parsed on a worker thread; BuildAsync then creates an inactive host under the anchor, loads
 * textures, builds materials for the project's model shader, creates one transform per object,
 * attaches mesh or skinned renderers, and adds a looping legacy animation and a face-shape driver
 * where the model calls for them. Each step indexes the arrays the step before it produced, so
 * textures come before materials, objects before renderers, and renderers before animation and
 * face driving. Materials, meshes, the clip, and textures decoded without a cache are registered
 * with the BuiltModel through Own. On failure the whole build is destroyed and a failed Result is
 * returned. Vectors, quaternions and colours are copied component by component with no axis
 * change; matrices are transposed.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Models;
using ContractModel = VelvoVo.ZenneLor.Contracts.Models.ModelDto;
using VelvoVo.ZenneLor.Core.Models;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Models
{
    /// <summary>
    /// Builds a Unity model from the engine-neutral contract.
    /// </summary>
    public sealed class UnityModelBuilder
    {
        /// <summary>
        /// Loaded through Resources.Load, so this path is relative to a Resources folder.
        /// </summary>
        private const string ShaderPath = "Shaders/UploadedModel";
        /// <summary>
        /// 65535 is the largest vertex count that stays on 16-bit indices (indices 0 to 65534). At
        /// 65536 vertices, MakeMesh switches the mesh to 32-bit indices.
        /// </summary>
        private const int MostShortVertices = ushort.MaxValue;

        // Most shaders read red for every map, but this one takes each map's channel itself.
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
        private static readonly int BumpScale = Shader.PropertyToID("_BumpScale");
        /// <summary>
        /// Set to -1 for an inverted normal map and to 1 otherwise.
        /// </summary>
        private static readonly int BumpGreen = Shader.PropertyToID("_BumpGreen");
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int RoughnessId = Shader.PropertyToID("_Roughness");
        private static readonly int OcclusionStrength = Shader.PropertyToID("_OcclusionStrength");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int EmissionAmount = Shader.PropertyToID("_EmissionAmount");
        private static readonly int Cutoff = Shader.PropertyToID("_Cutoff");
        private static readonly int Unlit = Shader.PropertyToID("_Unlit");
        private static readonly int Transparent = Shader.PropertyToID("_Transparent");
        /// <summary>
        /// The source and destination blend factors, chosen by SetAlpha.
        /// </summary>
        private static readonly int SrcBlend = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlend = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWrite = Shader.PropertyToID("_ZWrite");
        private static readonly int Cull = Shader.PropertyToID("_Cull");

        /// <summary>
        /// May be null. In that case FollowFace returns at once and no face-shape driver is ever
        /// added.
        /// </summary>
        private readonly IBlendshapeProvider _face;
        /// <summary>
        /// Loaded lazily by the first BuildAsync. If the load fails, it stays null and the load is
        /// tried again on the next call.
        /// </summary>
        private Shader _shader;

        public UnityModelBuilder(IBlendshapeProvider face)
        {
            _face = face;
        }

        /// <summary>
        /// Bad input gives a failed Result rather than an exception. A null texture cache is passed
        /// on, so every texture this model uses is decoded for it alone and owned by the result.
        /// </summary>
        internal async Task<Result<BuiltModel>> BuildFileAsync(string filePath, Transform anchor)
        {
            if (string.IsNullOrEmpty(filePath))
                return Result<BuiltModel>.Fail("filePath is required.");

            if (!File.Exists(filePath))
                return Result<BuiltModel>.Fail($"Model file not found: {filePath}");

            try
            {
                // For a path ending in "robot.glb", this gives "robot", which also becomes the
                // host GameObject's name.
                var name = Path.GetFileNameWithoutExtension(filePath);

                // Reading and parsing the file run off the main thread.
                var model = await Task.Run(() => GltfReader.Read(File.ReadAllBytes(filePath), name, new DiskModelFolders().Open(filePath)));
                // Set again after parsing, so the model takes the file's name whatever name the
                // reader stored.
                model.Name = name;

                // BuildAsync creates Unity objects, so it runs after the worker's await has
                // returned, not inside Task.Run.
                return await BuildAsync(model, anchor, null);
            }
            catch (Exception exception)
            {
                // Only the exception's message is kept; the exception itself is not rethrown.
                return Result<BuiltModel>.Fail($"Model load failed: {exception.Message}");
            }
        }

        // Textures come from one shared cache here, and are decoded once when no cache is given.
        internal async Task<Result<BuiltModel>> BuildAsync(ContractModel model, Transform anchor, UnityModelTextures textures)
        {
            // Cached in the instance field, so Resources.Load runs once per builder while it
            // succeeds.
            if (_shader == null) _shader = Resources.Load<Shader>(ShaderPath);
            if (_shader == null) return Result<BuiltModel>.Fail("Model shader not found: Resources/" + ShaderPath);

            // The anchor must not be null. Its layer is read here, before the try block, so a null
            // anchor throws to the caller instead of producing a failed Result.
            var built = new BuiltModel(new GameObject(model.Name) { layer = anchor.gameObject.layer });

            try
            {
                // The host starts inactive, and this method never activates it; the caller decides
                // when the model shows.
                built.Host.SetActive(false);
                // Passing false keeps the new host's identity local transform, so it sits exactly
                // at the anchor.
                built.Host.transform.SetParent(anchor, false);

                // This await can span several frames, and the anchor may be destroyed meanwhile.
                // Unity's overloaded equality then reports the host as null, which the next check
                // catches before anything is parented to it.
                var loaded = await LoadTexturesAsync(model, textures, built);
                // Materials keep the model's order, so materials[i] matches model.Materials[i].
                // MakeRenderers relies on this when it looks materials up by index.
                var materials = model.Materials.Select(material => built.Own(MakeMaterial(material, loaded))).ToArray();

                // Nothing allocated above is named these parts until they're held.
                if (built.Host == null) { built.DestroyAssets(); return Result<BuiltModel>.Fail("Its slot is gone."); }

                // Must come before MakeRenderers, which adds components to these transforms and
                // reuses their indices.
                var objects = MakeObjects(model, built.Host);
                var renderers = MakeRenderers(model, objects, materials, built);

                // Runs after the renderers exist, because blend-shape tracks look up skinned
                // renderers by object index.
                AddAnimation(model, objects, renderers, built);
                // Also needs the renderers, and reads the same first playable clip as AddAnimation
                // so the two don't drive one shape.
                FollowFace(model, renderers, built.Host);

                return Result<BuiltModel>.Ok(built);
            }
            catch (Exception exception)
            {
                // Destroys the host together with every asset registered through Own so far.
                built.Destroy();
                return Result<BuiltModel>.Fail($"Model couldn't be built: {exception.Message}");
            }
        }

        /// <summary>
        /// Keys pair a texture index with its colour space. One image used both as colour and as
        /// data is loaded twice: texture 3 used as Colour and as Normal gives the keys (3, false)
        /// and (3, true).
        /// </summary>
        private static async Task<Dictionary<(int Index, bool Linear), Texture>> LoadTexturesAsync(
            ContractModel model, UnityModelTextures textures, BuiltModel built)
        {
            var loaded = new Dictionary<(int, bool), Texture>();

            // Maps is read as key/value pairs of map kind and map settings, across all materials
            // in order.
            foreach (var (kind, map) in model.Materials.SelectMany(material => material.Maps))
            {
                var key = (map.Texture, IsLinear(kind));
                // Each (index, colour space) pair is loaded once, however many materials share it.
                if (loaded.ContainsKey(key)) continue;

                // Base colour and emission are sRGB; everything else is raw data and must not have gamma applied.
                var source = model.Textures[map.Texture];

                // A cache keeps ownership of what it returns, so these textures are not added to
                // the BuiltModel, and no frame is yielded between them.
                if (textures != null)
                {
                    loaded.Add(key, await textures.UseAsync(source, key.Item2));
                    continue;
                }

                // A null result is still stored under its key. MakeMaterial's lookup therefore
                // always finds the key and simply skips the map.
                var texture = await UnityModelTextures.LoadKeptAsync(source, key.Item2);
                loaded.Add(key, texture);
                // Only textures decoded here belong to this model and are destroyed with it.
                if (texture != null)
                    built.Own(texture);

                // Each one is a small load, so doing them apart keeps the frame smooth.
                await Task.Yield();
            }

            // Every key that MakeMaterial will look up is present, with either a texture or null.
            return loaded;
        }

        /// <summary>What every map but colour and emission is: the surface's response to light, which gamma would distort.</summary>
        private static bool IsLinear(ModelMapKind kind) => kind != ModelMapKind.Colour && kind != ModelMapKind.Emission;

        /// <summary>
        /// Uses the shader field, which BuildAsync has already checked is loaded, and the texture
        /// table from LoadTexturesAsync.
        /// </summary>
        private Material MakeMaterial(ModelMaterialDto source, Dictionary<(int, bool), Texture> textures)
        {
            // A missing or empty name becomes "Material".
            var material = new Material(_shader) { name = string.IsNullOrEmpty(source.Name) ? "Material" : source.Name };

            // X, Y, Z and W become red, green, blue and alpha.
            material.SetColor(BaseColor, new Color(source.Colour.X, source.Colour.Y, source.Colour.Z, source.Colour.W));
            // Tiling and offset are set only on _BaseMap's scale and offset.
            material.SetTextureScale(BaseMap, new Vector2(source.Tiling.X, source.Tiling.Y));
            material.SetTextureOffset(BaseMap, new Vector2(source.Offset.X, source.Offset.Y));
            material.SetFloat(BumpScale, source.NormalScale);
            material.SetFloat(MetallicId, source.Metallic);
            material.SetFloat(RoughnessId, source.Roughness);
            material.SetFloat(OcclusionStrength, source.OcclusionStrength);
            // The fourth component is always 0.
            material.SetVector(EmissionAmount, new Vector4(source.Emission.X, source.Emission.Y, source.Emission.Z, 0));
            material.SetFloat(Unlit, source.IsUnlit ? 1 : 0);
            // Double-sided materials draw both faces; the others cull back faces.
            material.SetFloat(Cull, source.IsDoubleSided ? (int)CullMode.Off : (int)CullMode.Back);

            foreach (var (kind, map) in source.Maps)
            {
                // The lookup can't miss, because LoadTexturesAsync built its keys from these same
                // maps with the same IsLinear test.
                var texture = textures[(map.Texture, IsLinear(kind))];
                if (texture == null) continue;

                switch (kind)
                {
                    case ModelMapKind.Colour:
                        material.SetTexture(BaseMap, texture);
                        break;
                    case ModelMapKind.Normal:
                        material.SetTexture(BumpMap, texture);
                        // Inverted normal maps get -1, so the shader flips the green channel.
                        material.SetFloat(BumpGreen, map.IsInverted ? -1 : 1);
                        break;
                    case ModelMapKind.Emission:
                        material.SetTexture(EmissionMap, texture);
                        break;
                    default:
                        // Every other kind is bound by its enum name. A kind named K sets _KMap,
                        // _KMask and _KInvert, so the shader must declare properties with those
                        // names.
                        material.SetTexture($"_{kind}Map", texture);
                        // The mask picks the one channel the shader reads from this map.
                        material.SetVector($"_{kind}Mask", MaskOf(map.Channel));
                        material.SetFloat($"_{kind}Invert", map.IsInverted ? 1 : 0);
                        break;
                }
            }

            // Runs last, so the blend, queue and pass settings apply over everything set above.
            SetAlpha(material, source);
            return material;
        }

        /// <summary>
        /// Red and any value not listed fall to the default and select the red channel.
        /// </summary>
        private static Vector4 MaskOf(ModelChannel channel) => channel switch
        {
            ModelChannel.Green => new Vector4(0, 1, 0, 0),
            ModelChannel.Blue => new Vector4(0, 0, 1, 0),
            ModelChannel.Alpha => new Vector4(0, 0, 0, 1),
            _ => new Vector4(1, 0, 0, 0),
        };

        /// <summary>Blended materials draw in the transparent queue without depth writes or shadows; cut-out ones draw after the opaques.</summary>
        private static void SetAlpha(Material material, ModelMaterialDto source)
        {
            // Any alpha mode other than Blend or Cutout is treated as opaque.
            bool blended = source.Alpha == ModelAlpha.Blend, cut = source.Alpha == ModelAlpha.Cutout;

            material.SetFloat(Cutoff, cut ? source.Cutoff : -1);
            material.SetFloat(Transparent, blended ? 1 : 0);
            // Blended materials compute colour × alpha + existing × (1 − alpha). Opaque and
            // cut-out ones use One/Zero, which simply replaces the existing colour.
            material.SetFloat(SrcBlend, blended ? (float)UnityEngine.Rendering.BlendMode.SrcAlpha : (float)UnityEngine.Rendering.BlendMode.One);
            material.SetFloat(DstBlend, blended ? (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha : (float)UnityEngine.Rendering.BlendMode.Zero);
            material.SetFloat(ZWrite, blended ? 0 : 1);
            material.SetOverrideTag("RenderType", blended ? "Transparent" : cut ? "TransparentCutout" : "Opaque");
            // 3000, 2450 and 2000 are Unity's Transparent, AlphaTest and Geometry queue values.
            material.renderQueue = blended ? 3000 : cut ? 2450 : 2000;
            // Blended surfaces cast no shadows, because their shadow caster pass is switched off.
            material.SetShaderPassEnabled("ShadowCaster", !blended);
        }

        /// <summary>
        /// Each object's parent must come earlier in the list than the object, since
        /// created[Parent] is read when the child is made. The returned array lines up index for
        /// index with model.Objects.
        /// </summary>
        private static Transform[] MakeObjects(ContractModel model, GameObject host)
        {
            var created = new Transform[model.Objects.Count];
            // Names need only be unique among siblings, so they are tracked as (parent index,
            // name) pairs.
            var named = new HashSet<(int, string)>();
            // An empty identity root is folded into the host, which removes one level.
            var absorbsRoot = IsRoot(model);

            for (int index = 0; index < created.Length; index++)
            {
                if (index == 0 && absorbsRoot)
                {
                    // Object 0 then is the host itself, so objects whose parent is 0 attach
                    // directly to the host.
                    created[0] = host.transform;
                    continue;
                }

                var source = model.Objects[index];
                // A slash would split the name in PathTo's animation paths, so "Arm/L" becomes
                // "Arm_L".
                var name = string.IsNullOrEmpty(source.Name) ? "Object" : source.Name.Replace('/', '_');
                // Two children of one parent both named "Hand" become "Hand" and "Hand 1"; a third
                // becomes "Hand 2".
                var unique = name;

                // Paths match on the full slash path, so two siblings with one name
                // would make that path ambiguous.
                for (int copy = 1; !named.Add((source.Parent, unique)); copy++) unique = $"{name} {copy}";

                var transform = new GameObject(unique) { layer = host.layer }.transform;
                // Objects with no parent go under the host.
                transform.SetParent(source.Parent >= 0 ? created[source.Parent] : host.transform, false);
                transform.localPosition = ToUnity(source.Position);
                transform.localRotation = new Quaternion(source.Rotation.X, source.Rotation.Y, source.Rotation.Z, source.Rotation.W);
                transform.localScale = ToUnity(source.Scale);
                created[index] = transform;
            }

            return created;
        }

        /// <summary>
        /// True only when object 0 has no mesh and an exactly identity transform, and exactly one
        /// object in the model has no parent. The floats are compared exactly, so even a tiny
        /// offset keeps the root as its own object.
        /// </summary>
        private static bool IsRoot(ContractModel model) => model.Objects.Count > 0 &&
            model.Objects[0] is { Mesh: < 0 } root && root.Position == System.Numerics.Vector3.Zero &&
            root.Rotation == System.Numerics.Quaternion.Identity && root.Scale == System.Numerics.Vector3.One &&
            model.Objects.Count(item => item.Parent < 0) == 1;

        /// <summary>
        /// Returns one entry per object. The entry stays null for objects without a mesh, and later
        /// steps only act on entries that are skinned renderers.
        /// </summary>
        private static Renderer[] MakeRenderers(ContractModel model, Transform[] objects, Material[] materials, BuiltModel built)
        {
            var renderers = new Renderer[objects.Length];

            // One mesh serves every instance of it, so it's built once no matter how many draw it.
            var meshes = new Dictionary<(int Mesh, ModelSkinDto Skin), Mesh>();

            for (int index = 0; index < objects.Length; index++)
            {
                var source = model.Objects[index];
                // A negative mesh index means the object only groups or moves others.
                if (source.Mesh < 0) continue;

                // The skin is part of the key, because bone weights and bind poses are baked into
                // the mesh. The same mesh under another skin gets its own copy.
                var key = (source.Mesh, source.Skin);
                if (!meshes.TryGetValue(key, out var mesh))
                {
                    // Tangents, which the shader's normal map is measured in, are built
                    // from the UVs only when a normal map reads them.
                    bool normalMap = model.Objects.Where(item => item.Mesh == source.Mesh)
                        .SelectMany(item => item.Materials ?? Array.Empty<int>())
                        .Any(index => index >= 0 && model.Materials[index].Maps.ContainsKey(ModelMapKind.Normal));

                    // The normal-map test spans every object that uses this mesh. If any one of
                    // them has a normal map, the shared mesh gets tangents for all of them.
                    mesh = built.Own(MakeMesh(model.Meshes[source.Mesh], source.Skin, normalMap));
                    meshes.Add(key, mesh);
                }

                // Unity wants one material per submesh, and a model's objects vary in how many they use.
                var shared = Enumerable.Range(0, mesh.subMeshCount).Select(submesh =>
                    submesh < (source.Materials?.Length ?? 0) && source.Materials[submesh] >= 0
                        ? materials[source.Materials[submesh]] : null).ToArray();

                // The shared array holds one entry per submesh, null where no material is given.
                // With three submeshes and Materials [4, -1], it is [materials[4], null, null]. A
                // skin or any blend shape needs a SkinnedMeshRenderer; anything else gets a plain
                // filter and renderer.
                if (source.Skin != null || mesh.blendShapeCount > 0)
                {
                    var skinned = objects[index].gameObject.AddComponent<SkinnedMeshRenderer>();
                    skinned.sharedMesh = mesh;

                    // Skin bones are object indices, mapped here to the transforms MakeObjects
                    // created.
                    if (source.Skin != null)
                        skinned.bones = Array.ConvertAll(source.Skin.Bones, bone => objects[bone]);

                    // Keeps an off-screen model's shapes from freezing.
                    skinned.updateWhenOffscreen = true;

                    // Contract weights run from 0 to 1 and Unity's from 0 to 100, so 0.25 becomes
                    // 25. Weights beyond the mesh's shape count, and shapes beyond the weights
                    // given, are left alone.
                    for (int shape = 0; shape < Math.Min(mesh.blendShapeCount, source.BlendWeights?.Length ?? 0); shape++)
                        skinned.SetBlendShapeWeight(shape, source.BlendWeights[shape] * 100f);

                    renderers[index] = skinned;
                }
                else
                {
                    objects[index].gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    renderers[index] = objects[index].gameObject.AddComponent<MeshRenderer>();
                }

                // Assigned for both kinds of renderer, one slot per submesh.
                renderers[index].sharedMaterials = shared;
            }

            return renderers;
        }

        private static Mesh MakeMesh(ModelMeshDto source, ModelSkinDto skin, bool hasNormalMap)
        {
            // Bone weights and blend-shape arrays below are sized by this count of positions.
            int vertices = source.Positions.Length;

            var mesh = new Mesh { name = string.IsNullOrEmpty(source.Name) ? "Mesh" : source.Name };

            // Left at the 16-bit default, indices past 65535 would wrap around.
            mesh.indexFormat = vertices > MostShortVertices ? IndexFormat.UInt32 : IndexFormat.UInt16;

            // Vertices, UVs and colours are reinterpreted in place, because the System.Numerics
            // and Unity types have the same float layout.
            mesh.SetVertices(ToUnity(source.Positions));

            if (source.Normals != null) mesh.SetNormals(ToUnity(source.Normals));
            if (source.Uvs != null) mesh.SetUVs(0, MemoryMarshal.Cast<System.Numerics.Vector2, UnityEngine.Vector2>(source.Uvs.AsSpan()).ToArray());
            if (source.Colours != null) mesh.SetColors(MemoryMarshal.Cast<System.Numerics.Vector4, UnityEngine.Color>(source.Colours.AsSpan()).ToArray());

            // The submesh count has to be set before SetTriangles can fill each submesh.
            mesh.subMeshCount = source.Submeshes.Count;
            // Bounds aren't computed per submesh here; they are recalculated once after every
            // change.
            for (int submesh = 0; submesh < source.Submeshes.Count; submesh++)
                mesh.SetTriangles(source.Submeshes[submesh], submesh, false);

            // Needs both a skin and per-vertex bone indices, four influences per vertex.
            if (skin != null && source.BoneIndices != null)
            {
                mesh.boneWeights = Enumerable.Range(0, vertices).Select(vertex => BoneWeightOf(source, vertex)).ToArray();
                // Bind poses are converted with the transposing matrix overload.
                mesh.bindposes = Array.ConvertAll(skin.BindPoses, ToUnity);
            }

            AddBlendShapes(mesh, source, vertices);

            mesh.RecalculateBounds();
            // Computed normals are used only when the source has none.
            if (source.Normals == null) mesh.RecalculateNormals();
            // Tangents are derived from UVs, so they're skipped without UVs even when a normal map
            // wants them.
            if (hasNormalMap && source.Uvs != null) mesh.RecalculateTangents();

            return mesh;
        }

        /// <summary>
        /// Reads four consecutive entries per vertex, so vertex 2 takes bone indices and weights 8
        /// to 11.
        /// </summary>
        private static BoneWeight BoneWeightOf(ModelMeshDto source, int vertex)
        {
            int at = vertex * 4;

            return new BoneWeight
            {
                boneIndex0 = source.BoneIndices[at], boneIndex1 = source.BoneIndices[at + 1],
                boneIndex2 = source.BoneIndices[at + 2], boneIndex3 = source.BoneIndices[at + 3],
                weight0 = source.BoneWeights[at], weight1 = source.BoneWeights[at + 1],
                weight2 = source.BoneWeights[at + 2], weight3 = source.BoneWeights[at + 3],
            };
        }

        /// <summary>
        /// Turns each sparse shape, which lists only the vertices it moves, into the dense
        /// per-vertex arrays Unity expects.
        /// </summary>
        private static void AddBlendShapes(Mesh mesh, ModelMeshDto source, int count)
        {
            var named = new HashSet<string>();

            foreach (var shape in source.BlendShapes)
            {
                // Vertices the shape doesn't list keep a zero delta and don't move.
                var deltas = new Vector3[count];
                // When the shape has no normal deltas, null is passed and Unity gets none.
                var normals = shape.Normals != null ? new Vector3[count] : null;

                for (int index = 0; index < shape.Vertices.Length; index++)
                {
                    deltas[shape.Vertices[index]] = ToUnity(shape.Positions[index]);
                    if (normals != null) normals[shape.Vertices[index]] = ToUnity(shape.Normals[index]);
                }

                // Empty names become "Shape". Duplicates become "Shape 1", "Shape 2" and so on, in
                // the order the shapes appear.
                var name = string.IsNullOrEmpty(shape.Name) ? "Shape" : shape.Name;
                var unique = name;

                // A mesh rejects a second blend shape with a name it already has.
                for (int copy = 1; !named.Add(unique); copy++) unique = $"{name} {copy}";
                
                // One frame at weight 100 means the shape is fully applied at 100 and scales
                // linearly below it. This matches the ×100 scaling in MakeRenderers and CurveOf.
                mesh.AddBlendShapeFrame(unique, 100, deltas, normals, null);
            }
        }

        /// <summary>
        /// The clip is legacy because it is played by an Animation component rather than an
        /// Animator.
        /// </summary>
        private static void AddAnimation(ContractModel model, Transform[] objects, Renderer[] renderers, BuiltModel built)
        {
            // Only the first clip that has keys is played.
            var source = model.Animations.FirstOrDefault(animation => animation.Duration > 0 && animation.Tracks.Count > 0);
            // A model with no playable clip gets no Animation component.
            if (source == null) return;

            var clip = built.Own(new AnimationClip
            {
                name = string.IsNullOrEmpty(source.Name) ? "Animation" : source.Name,
                legacy = true,
                wrapMode = WrapMode.Loop,
            });

            foreach (var track in source.Tracks)
            {
                // Paths are relative to the host. A track on an absorbed root maps to the host
                // itself, whose path is the empty string.
                var path = PathTo(objects[track.Object], built.Host.transform);

                // Targets not listed here add no curve.
                switch (track.Target)
                {
                    case ModelTrackTarget.Position:
                        SetCurves(clip, path, typeof(Transform), nameof(Transform.localPosition), "xyz", track);
                        break;
                    case ModelTrackTarget.Rotation:
                        SetCurves(clip, path, typeof(Transform), nameof(Transform.localRotation), "xyzw", track);
                        break;
                    case ModelTrackTarget.Scale:
                        SetCurves(clip, path, typeof(Transform), nameof(Transform.localScale), "xyz", track);
                        break;
                    case ModelTrackTarget.BlendShape:
                        // Tracks on an object without a skinned renderer, or with a shape index
                        // past the mesh's count, are dropped.
                        if (renderers[track.Object] is SkinnedMeshRenderer skinned && track.BlendShape < skinned.sharedMesh.blendShapeCount)
                        {
                            var shape = skinned.sharedMesh.GetBlendShapeName(track.BlendShape);
                            // Blend-shape curves address the shape by the unique name given in
                            // AddBlendShapes, and are scaled to Unity's 0 to 100 range.
                            clip.SetCurve(path, typeof(SkinnedMeshRenderer), $"blendShape.{shape}", CurveOf(track, 0, 1, 100));
                        }
                        break;
                }
            }

            // AlwaysAnimate keeps the clip running even when no renderer is visible.
            var animation = built.Host.AddComponent<Animation>();
            animation.cullingType = AnimationCullingType.AlwaysAnimate;
            animation.AddClip(clip, clip.name);
            animation.clip = clip;
            animation.playAutomatically = true;
        }

        /// <summary>
        /// Walks up the parent chain and prepends each name. A transform two levels below root,
        /// named "Hand" under "Arm", gives "Arm/Hand". The item must be root or lie under it.
        /// </summary>
        private static string PathTo(Transform item, Transform root)
        {
            string path = string.Empty;
            for (var at = item; at != root; at = at.parent)
                path = path.Length > 0 ? at.name + "/" + path : at.name;
            return path;
        }

        /// <summary>
        /// Writes one curve per component letter: "xyz" on localPosition gives localPosition.x,
        /// localPosition.y and localPosition.z.
        /// </summary>
        private static void SetCurves(AnimationClip clip, string path, Type type, string property, string parts, ModelTrackDto track)
        {
            for (int part = 0; part < parts.Length; part++)
                clip.SetCurve(path, type, $"{property}.{parts[part]}", CurveOf(track, part, parts.Length, 1));
        }

        /// <summary>
        /// Values are interleaved, parts floats per key, so component 1 of key 2 in a three-part
        /// track is Values[7].
        /// </summary>
        private static AnimationCurve CurveOf(ModelTrackDto track, int part, int parts, float scale)
        {
            var keys = new Keyframe[track.Times.Length];
            // Only four-part tracks, the rotations, get sign correction.
            var signs = parts == 4 ? SignsOf(track) : null;

            for (int index = 0; index < keys.Length; index++)
                keys[index] = new Keyframe(track.Times[index], track.Values[index * parts + part] * scale * (signs != null ? signs[index] : 1f));

            // Unity tangents are per key, not per interpolation mode; these reproduce linear and step.
            for (int index = 0; index + 1 < keys.Length; index++)
            {
                // Stepped tracks use an infinite slope, which Unity draws as holding the value
                // until the next key. Linear tracks use the straight slope: from 0 to 2 over 0.5
                // seconds gives 4. The 1e-6 floor keeps two keys at the same time from dividing by
                // zero.
                float slope = track.IsStepped ? float.PositiveInfinity :
                    (keys[index + 1].value - keys[index].value) / Math.Max(1e-6f, keys[index + 1].time - keys[index].time);
                keys[index].outTangent = slope;
                keys[index + 1].inTangent = slope;
            }

            return new AnimationCurve(keys);
        }

        /// <summary>Flips each rotation key that points away from the one before it, so the curves between keyframes take the short turn rather than the long one.</summary>
        private static float[] SignsOf(ModelTrackDto track)
        {
            // The first key keeps its sign, and each later sign builds on the one before it.
            var signs = new float[track.Times.Length];
            signs[0] = 1f;

            for (int index = 1; index < signs.Length; index++)
            {
                float dot = 0f;
                for (int at = 0; at < 4; at++)
                    dot += track.Values[index * 4 + at] * track.Values[(index - 1) * 4 + at];
                // A negative four-component dot product with the previous key means the two
                // quaternions lie on opposite sides. Flipping the sign gives the same rotation
                // while keeping neighbours close.
                signs[index] = dot < 0f ? -signs[index - 1] : signs[index - 1];
            }

            return signs;
        }

        /// <summary>
        /// Hands the face-shape driver every blend shape whose name FaceShapes recognises, except
        /// shapes the playing clip already animates.
        /// </summary>
        private void FollowFace(ContractModel model, Renderer[] renderers, GameObject host)
        {
            if (_face == null) return;

            // A shape the clip animates is already moved by the clip; the driver would fight it.
            var animated = new HashSet<(int, int)>(model.Animations
                .Where(animation => animation.Duration > 0 && animation.Tracks.Count > 0).Take(1)
                .SelectMany(animation => animation.Tracks)
                .Where(track => track.Target == ModelTrackTarget.BlendShape)
                .Select(track => (track.Object, track.BlendShape)));

            // The animated set picks the same first playable clip as AddAnimation, keyed by
            // (object index, shape index).
            FaceShapesDriver driver = null;

            for (int index = 0; index < renderers.Length; index++)
            {
                // Only skinned renderers can carry blend shapes; null entries also fail this test.
                if (renderers[index] is not SkinnedMeshRenderer skinned) continue;

                for (int shape = 0; shape < skinned.sharedMesh.blendShapeCount; shape++)
                {
                    // A null result means the shape's name matches no tracked face shape.
                    var tracking = FaceShapes.Find(skinned.sharedMesh.GetBlendShapeName(shape));
                    if (tracking == null || animated.Contains((index, shape))) continue;

                    // The driver is created lazily, so a model without any matching shape gets
                    // none, and one with several matches shares a single driver.
                    if (driver == null)
                    {
                        driver = host.AddComponent<FaceShapesDriver>();
                        driver.Initialize(_face);
                    }

                    driver.Add(skinned, shape, tracking);
                }
            }
        }

        /// <summary>
        /// Components are copied as they are, with no change of handedness.
        /// </summary>
        private static UnityEngine.Vector3 ToUnity(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);

        /// <summary>
        /// A reinterpreting copy, which works because both vector types are three consecutive
        /// floats.
        /// </summary>
        private static UnityEngine.Vector3[] ToUnity(System.Numerics.Vector3[] values) =>
            MemoryMarshal.Cast<System.Numerics.Vector3, UnityEngine.Vector3>(values.AsSpan()).ToArray();

        /// <summary>The source rows become Unity's columns, since the two multiply vectors from opposite sides.</summary>
        private static Matrix4x4 ToUnity(System.Numerics.Matrix4x4 value) => new(
            new Vector4(value.M11, value.M12, value.M13, value.M14),
            new Vector4(value.M21, value.M22, value.M23, value.M24),
            new Vector4(value.M31, value.M32, value.M33, value.M34),
            new Vector4(value.M41, value.M42, value.M43, value.M44));
    }
}
