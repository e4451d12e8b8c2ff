/*
 * Serializes a ModelDto into one binary glTF 2.0 (GLB) byte array. Write passes the model through
 * ModelMath.MirrorX before and after the export, and the private Output class builds the glTF
 * JSON. While it does so, Output appends every vertex array, index list, animation key and image
 * to one MemoryStream, recording a buffer view and accessor for each. Nodes are built first,
 * creating meshes, skins and their accessors along the way. Animations, materials and images
 * follow, and only after all of these have appended their data are the view list, accessor list
 * and final buffer length placed in the JSON. Pack then wraps the JSON and binary into GLB chunks.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using VelvoVo.ZenneLor.Contracts.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelvoVo.ZenneLor.Core.Models
{
    public static class GltfWriter
    {
        /// <summary>
        /// Key under a material's "extras" that holds the map settings glTF cannot express:
        /// inverted maps, occlusion read from a channel other than red, and metallic or roughness
        /// maps not in the packed layout.
        /// </summary>
        internal const string ExtrasKey = "zennelor";

        public static byte[] Write(ModelDto model)
        {
            // The model itself is mutated for the duration of the export. The second MirrorX call
            // sits in finally so it runs whether Output.Write returns or throws.
            ModelMath.MirrorX(model);
            try
            {
                return new Output(model).Write();
            }
            finally
            {
                ModelMath.MirrorX(model);
            }
        }

        /// <summary>
        /// Lower-cases the enum name, e.g. ModelMapKind.Occlusion gives "occlusion". These names
        /// are the keys inside the ExtrasKey object.
        /// </summary>
        internal static string NameOf(ModelMapKind kind)
        {
            return kind.ToString().ToLowerInvariant();
        }

        sealed class Output
        {
            /// <summary>
            /// glTF componentType codes used by the accessors and by the sparse indices below.
            /// </summary>
            const int Float = 5126;
            const int UnsignedInt = 5125;
            const int UnsignedShort = 5123;

            readonly ModelDto _model;
            /// <summary>
            /// Single growing binary buffer. Each AddView pads it to a 4-byte boundary and appends
            /// one view, so byte offsets only ever increase.
            /// </summary>
            readonly MemoryStream _binary = new MemoryStream();
            readonly JArray _views = new JArray();
            readonly JArray _accessors = new JArray();

            public Output(ModelDto model)
            {
                _model = model;
            }

            /// <summary>
            /// Order matters: every call that appends to _binary, _views or _accessors must run
            /// before "bufferViews", "accessors" and "buffers" are filled in.
            /// </summary>
            public byte[] Write()
            {
                var meshes = new JArray();
                var skins = new JArray();
                // Node index equals object index, because Select keeps order. Parent, Skin.Bones
                // and animation track targets are therefore used directly as node indices.
                var nodes = new JArray(_model.Objects.Select((item, index) => Node(item, index, meshes, skins)));
                var animations = new JArray(_model.Animations.Select(Animation));

                // The scene lists only node 0 as a root, so other objects appear in the scene only
                // if they descend from object 0 through Parent links.
                var json = new JObject
                {
                    ["asset"] = new JObject { ["version"] = "2.0", ["generator"] = "ZenneLor" },
                    ["scene"] = 0,
                    ["scenes"] = new JArray(new JObject { ["nodes"] = new JArray(0) }),
                    ["nodes"] = nodes
                };

                // extensionsUsed is derived with the same tests Material applies per material
                // (IsUnlit, Brightness > 1, IsTiled), so the list names exactly the extensions
                // some material writes.
                var used = _model.Materials.Any(material => material.IsUnlit)
                    ? new System.Collections.Generic.List<string> { "KHR_materials_unlit" }
                    : new System.Collections.Generic.List<string>();
                if (_model.Materials.Any(material => Brightness(material) > 1f))
                {
                    used.Add("KHR_materials_emissive_strength");
                }

                if (_model.Materials.Any(IsTiled))
                {
                    used.Add("KHR_texture_transform");
                }

                AddIfAny(json, "extensionsUsed", new JArray(used));

                AddIfAny(json, "meshes", meshes);
                AddIfAny(json, "skins", skins);
                AddIfAny(json, "animations", animations);
                AddIfAny(json, "materials", new JArray(_model.Materials.Select(Material)));
                // Textures and images pair one-to-one: texture i uses image i, and a material
                // map's Texture value is used directly as the texture index.
                AddIfAny(json, "textures", new JArray(_model.Textures.Select((_, index) => new JObject { ["source"] = index })));
                AddIfAny(json, "images", new JArray(_model.Textures.Select(Image)));
                AddIfAny(json, "accessors", _accessors);
                AddIfAny(json, "bufferViews", _views);
                // Read only after images have been appended, so byteLength covers every view. The
                // final padding written by Pack is not counted here.
                json["buffers"] = new JArray(new JObject { ["byteLength"] = _binary.Length });
                return Pack(json);
            }

            static void AddIfAny(JObject json, string name, JArray list)
            {
                // glTF arrays that would be empty are left out entirely rather than written as [].
                if (list.Count > 0) json[name] = list;
            }

            byte[] Pack(JObject json)
            {
                var text = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                // Chunk lengths are rounded up to a multiple of 4, e.g. 101 JSON bytes become 104.
                // The 12 and two 8s are the file header and the two chunk headers.
                var jsonLength = (text.Length + 3) / 4 * 4;
                var binaryLength = (int)((_binary.Length + 3) / 4 * 4);
                var total = 12 + 8 + jsonLength + 8 + binaryLength;

                using (var stream = new MemoryStream(total))
                using (var writer = new BinaryWriter(stream))
                {
                    // GLB header: magic value, container version 2, then the total byte length
                    // computed above.
                    writer.Write(0x46546C67u);
                    writer.Write(2u);
                    writer.Write((uint)total);

                    // JSON chunk: padded length, chunk type, the UTF-8 text, then spaces up to the
                    // padded length.
                    writer.Write((uint)jsonLength);
                    writer.Write(0x4E4F534Au);
                    writer.Write(text);
                    for (var i = text.Length; i < jsonLength; i++) writer.Write((byte)' ');

                    // Binary chunk: padded length, chunk type, the buffer, then zero bytes up to
                    // the padded length. It is written even when the buffer is empty.
                    writer.Write((uint)binaryLength);
                    writer.Write(0x004E4942u);
                    writer.Write(_binary.ToArray());
                    for (var i = _binary.Length; i < binaryLength; i++) writer.Write((byte)0);
                    writer.Flush();
                    return stream.ToArray();
                }
            }

            /// <summary>
            /// Identity transforms are omitted, so a node with zero position, identity rotation and
            /// unit scale has no transform keys. Children are found by scanning all objects for
            /// Parent == index, which is quadratic in the object count.
            /// </summary>
            JObject Node(ModelObjectDto item, int index, JArray meshes, JArray skins)
            {
                var json = new JObject { ["name"] = item.Name ?? string.Empty };
                var children = Enumerable.Range(0, _model.Objects.Count)
                    .Where(child => _model.Objects[child].Parent == index)
                    .ToList();
                AddIfAny(json, "children", new JArray(children));

                if (item.Position != Vector3.Zero)
                    json["translation"] = Numbers(item.Position.X, item.Position.Y, item.Position.Z);
                if (item.Rotation != Quaternion.Identity)
                    json["rotation"] = Numbers(item.Rotation.X, item.Rotation.Y, item.Rotation.Z, item.Rotation.W);
                if (item.Scale != Vector3.One)
                    json["scale"] = Numbers(item.Scale.X, item.Scale.Y, item.Scale.Z);

                // A negative Mesh value means no mesh. Skins are only written for nodes that have
                // a mesh.
                if (item.Mesh < 0) return json;
                // Each mesh-bearing object gets its own glTF mesh entry, so two objects sharing
                // one ModelMeshDto have its data written twice. Per-object materials and blend
                // weights live in that entry.
                json["mesh"] = meshes.Count;
                meshes.Add(Mesh(item));

                if (item.Skin != null)
                {
                    json["skin"] = skins.Count;
                    skins.Add(new JObject
                    {
                        ["joints"] = new JArray(item.Skin.Bones),
                        ["inverseBindMatrices"] = Add(item.Skin.BindPoses.SelectMany(Values).ToArray(), "MAT4", 16)
                    });
                }
                return json;
            }

            /// <summary>
            /// All primitives share one attributes object, so the vertex data is stored once per
            /// mesh and only the indices and material differ per submesh.
            /// </summary>
            JObject Mesh(ModelObjectDto item)
            {
                var mesh = _model.Meshes[item.Mesh];
                var attributes = new JObject
                {
                    ["POSITION"] = Add(Values(mesh.Positions), "VEC3", 3, hasBounds: true)
                };
                if (mesh.Normals != null) attributes["NORMAL"] = Add(Values(mesh.Normals), "VEC3", 3);
                // V is flipped to 1 - y for glTF's top-left texture origin; (0.25, 0.1) becomes
                // (0.25, 0.9).
                if (mesh.Uvs != null) attributes["TEXCOORD_0"] = Add(mesh.Uvs.SelectMany(uv => new[] { uv.X, 1 - uv.Y }).ToArray(), "VEC2", 2);
                if (mesh.Colours != null) attributes["COLOR_0"] = Add(mesh.Colours.SelectMany(colour => new[] { colour.X, colour.Y, colour.Z, colour.W }).ToArray(), "VEC4", 4);
                if (item.Skin != null && mesh.BoneIndices != null)
                {
                    // Bone indices are narrowed to 16 bits. The accessor count is the vertex count
                    // with type VEC4, which assumes four indices per vertex.
                    attributes["JOINTS_0"] = Add(Bytes(Array.ConvertAll(mesh.BoneIndices, bone => (ushort)bone), 2), UnsignedShort, mesh.Positions.Length, "VEC4");
                    attributes["WEIGHTS_0"] = Add(mesh.BoneWeights, "VEC4", 4);
                }

                // Targets are built once and attached to every primitive, so all submeshes share
                // the same morph accessors.
                var targets = new JArray(mesh.BlendShapes.Select(shape => Shape(shape, mesh.Positions.Length)));

                var submeshes = new JArray();
                for (var i = 0; i < mesh.Submeshes.Count; i++)
                {
                    var indices = mesh.Submeshes[i];
                    var primitive = new JObject
                    {
                        ["attributes"] = attributes,
                        ["indices"] = Add(Bytes(indices, 4), UnsignedInt, indices.Length, "SCALAR")
                    };
                    // Submesh i uses object material i. A missing entry, or a negative one, leaves
                    // the primitive without a material.
                    var material = i < (item.Materials?.Length ?? 0) ? item.Materials[i] : -1;
                    if (material >= 0) primitive["material"] = material;
                    AddIfAny(primitive, "targets", targets);
                    submeshes.Add(primitive);
                }

                var json = new JObject { ["name"] = mesh.Name ?? string.Empty, ["primitives"] = submeshes };
                if (mesh.BlendShapes.Count > 0)
                {
                    json["extras"] = new JObject
                    {
                        ["targetNames"] = new JArray(mesh.BlendShapes.Select(shape => shape.Name ?? string.Empty))
                    };
                    // Without object weights, every default morph weight is 0, one per blend
                    // shape.
                    json["weights"] = Numbers(item.BlendWeights ?? new float[mesh.BlendShapes.Count]);
                }
                return json;
            }

            JObject Shape(ModelBlendShapeDto shape, int vertexCount)
            {
                // Morph targets store only the listed vertices' deltas as sparse data over a
                // full-length accessor. POSITION gets bounds because glTF requires min and max on
                // position accessors.
                var attributes = new JObject
                {
                    ["POSITION"] = AddSparse(shape.Vertices, shape.Positions, vertexCount, true)
                };
                if (shape.Normals != null)
                    attributes["NORMAL"] = AddSparse(shape.Vertices, shape.Normals, vertexCount, false);
                return attributes;
            }

            JObject Material(ModelMaterialDto material)
            {
                // RGB is converted with ModelMath.ToLinear; alpha is written unchanged.
                var metal = new JObject
                {
                    ["baseColorFactor"] = Numbers(
                        ModelMath.ToLinear(material.Colour.X),
                        ModelMath.ToLinear(material.Colour.Y),
                        ModelMath.ToLinear(material.Colour.Z),
                        material.Colour.W),
                    ["metallicFactor"] = material.Metallic,
                    ["roughnessFactor"] = material.Roughness
                };
                var json = new JObject { ["name"] = material.Name ?? string.Empty, ["pbrMetallicRoughness"] = metal };
                var extensions = new JObject();
                var own = new JObject();

                if (material.Maps.TryGetValue(ModelMapKind.Colour, out var colour))
                    metal["baseColorTexture"] = Reference(colour, material);
                if (material.Maps.TryGetValue(ModelMapKind.Emission, out var emissive))
                    json["emissiveTexture"] = Reference(emissive, material);

                if (material.Maps.TryGetValue(ModelMapKind.Normal, out var normal))
                {
                    var item = Reference(normal, material);
                    item["scale"] = material.NormalScale;
                    json["normalTexture"] = item;
                    // glTF normal maps have no inversion flag, so an inverted map is still
                    // referenced and its settings are also kept in extras.
                    if (normal.IsInverted) own[GltfWriter.NameOf(ModelMapKind.Normal)] = Own(normal);
                }
                if (material.Maps.TryGetValue(ModelMapKind.Occlusion, out var occlusion))
                {
                    var item = Reference(occlusion, material);
                    item["strength"] = material.OcclusionStrength;
                    json["occlusionTexture"] = item;
                    // glTF reads occlusion from the red channel only, so any other channel, or
                    // inversion, is recorded in extras.
                    if (occlusion.IsInverted || occlusion.Channel != ModelChannel.Red) own[GltfWriter.NameOf(ModelMapKind.Occlusion)] = Own(occlusion);
                }

                AddMetal(material, metal, own);

                // Any non-opaque mode other than Blend becomes MASK, but alphaCutoff is written
                // only for Cutout.
                if (material.Alpha != ModelAlpha.Opaque) json["alphaMode"] = material.Alpha == ModelAlpha.Blend ? "BLEND" : "MASK";
                if (material.Alpha == ModelAlpha.Cutout) json["alphaCutoff"] = material.Cutoff;
                if (material.IsDoubleSided) json["doubleSided"] = true;
                if (material.IsUnlit) extensions["KHR_materials_unlit"] = new JObject();

                // Emission is split into a factor of at most 1 per channel and a strength. E.g.
                // emission (4, 2, 0) gives brightness 4, factor (1, 0.5, 0) and emissiveStrength
                // 4. For (0.5, 0.2, 0), brightness stays 1, the factor is unchanged and the
                // extension is omitted.
                var brightness = Math.Max(1f, Brightness(material));
                if (material.Emission != Vector3.Zero)
                {
                    json["emissiveFactor"] = Numbers(material.Emission.X / brightness,
                        material.Emission.Y / brightness,
                        material.Emission.Z / brightness);
                }
                if (brightness > 1f)
                    extensions["KHR_materials_emissive_strength"] = new JObject { ["emissiveStrength"] = brightness };
                if (extensions.Count > 0) json["extensions"] = extensions;
                if (own.Count > 0) json["extras"] = new JObject { [ExtrasKey] = own };
                return json;
            }

            /// <summary>
            /// glTF's packed texture reads metalness from blue and roughness from green of one
            /// image. Only that exact uninverted layout becomes metallicRoughnessTexture; any other
            /// layout goes only to extras.
            /// </summary>
            static void AddMetal(ModelMaterialDto material, JObject metal, JObject own)
            {
                material.Maps.TryGetValue(ModelMapKind.Metallic, out var metallic);
                material.Maps.TryGetValue(ModelMapKind.Roughness, out var roughness);
                if (metallic != null && roughness != null &&
                    metallic.Texture == roughness.Texture &&
                    metallic.Channel == ModelChannel.Blue &&
                    roughness.Channel == ModelChannel.Green &&
                    !metallic.IsInverted && !roughness.IsInverted)
                {
                    metal["metallicRoughnessTexture"] = Reference(metallic, material);
                    return;
                }

                if (metallic != null) own[GltfWriter.NameOf(ModelMapKind.Metallic)] = Own(metallic);
                if (roughness != null) own[GltfWriter.NameOf(ModelMapKind.Roughness)] = Own(roughness);
            }

            static JObject Own(ModelMapDto map)
            {
                return new JObject
                {
                    ["texture"] = map.Texture,
                    ["channel"] = (int)map.Channel,
                    ["inverted"] = map.IsInverted
                };
            }

            /// <summary>
            /// When the material is tiled, the same transform goes on every map of that material.
            /// </summary>
            static JObject Reference(ModelMapDto map, ModelMaterialDto material)
            {
                var json = new JObject { ["index"] = map.Texture };
                if (IsTiled(material))
                {
                    json["extensions"] = new JObject
                    {
                        ["KHR_texture_transform"] = new JObject
                        {
                            ["scale"] = Numbers(material.Tiling.X, material.Tiling.Y),
                            ["offset"] = Numbers(material.Offset.X, 1 - material.Tiling.Y - material.Offset.Y)
                        }
                    };
                }
                return json;
            }

            static bool IsTiled(ModelMaterialDto material)
            {
                return material.Tiling != Vector2.One || material.Offset != Vector2.Zero;
            }

            static float Brightness(ModelMaterialDto material)
            {
                return Math.Max(material.Emission.X, Math.Max(material.Emission.Y, material.Emission.Z));
            }

            /// <summary>
            /// Images are embedded as buffer views. Any bytes that ModelImages.IsPng rejects are
            /// labelled JPEG.
            /// </summary>
            JObject Image(ModelTextureDto texture)
            {
                return new JObject
                {
                    ["name"] = texture.Name ?? string.Empty,
                    ["mimeType"] = ModelImages.IsPng(texture.Bytes) ? "image/png" : "image/jpeg",
                    ["bufferView"] = AddView(texture.Bytes)
                };
            }

            JObject Animation(ModelAnimationDto animation)
            {
                var samplers = new JArray();
                var channels = new JArray();
                var inputs = new System.Collections.Generic.Dictionary<float[], int>();
                // Tracks are grouped per node and target. For non-blend-shape targets, only the
                // first track's values, times and stepping are used.
                foreach (var group in animation.Tracks.GroupBy(track => (track.Object, track.Target)))
                {
                    var tracks = group.ToList();
                    var output = tracks[0].Values;
                    if (group.Key.Item2 == ModelTrackTarget.BlendShape) output = Together(tracks, _model.Objects[group.Key.Item1]);
                    // The dictionary compares float arrays by reference, so groups share a time
                    // accessor only when they hold the same Times array instance. The time
                    // accessor gets bounds because glTF requires min and max on sampler inputs.
                    if (!inputs.TryGetValue(tracks[0].Times, out var input))
                    {
                        input = Add(tracks[0].Times, "SCALAR", 1, hasBounds: true);
                        inputs.Add(tracks[0].Times, input);
                    }

                    channels.Add(new JObject
                    {
                        ["sampler"] = samplers.Count,
                        ["target"] = new JObject { ["node"] = group.Key.Item1, ["path"] = PathOf(group.Key.Item2) }
                    });
                    // Output type follows the target: VEC4 for rotation, scalars for morph
                    // weights, VEC3 for translation and scale.
                    samplers.Add(new JObject
                    {
                        ["input"] = input,
                        ["output"] = group.Key.Item2 == ModelTrackTarget.Rotation
                            ? Add(output, "VEC4", 4)
                            : group.Key.Item2 == ModelTrackTarget.BlendShape
                                ? Add(output, "SCALAR", 1)
                                : Add(output, "VEC3", 3),
                        ["interpolation"] = tracks[0].IsStepped ? "STEP" : "LINEAR"
                    });
                }
                return new JObject { ["name"] = animation.Name ?? string.Empty, ["samplers"] = samplers, ["channels"] = channels };
            }

            static string PathOf(ModelTrackTarget target)
            {
                switch (target)
                {
                    case ModelTrackTarget.Position: return "translation";
                    case ModelTrackTarget.Rotation: return "rotation";
                    case ModelTrackTarget.Scale: return "scale";
                    default: return "weights";
                }
            }

            /// <summary>
            /// Merges per-shape weight tracks into one weights stream sampled at the first track's
            /// times. Each row starts from the object's BlendWeights, or zeros, and each track
            /// overwrites its own shape. E.g. with 3 shapes and 2 times there are 6 values, and a
            /// track for shape 1 fills entries 1 and 4.
            /// </summary>
            static float[] Together(System.Collections.Generic.List<ModelTrackDto> tracks, ModelObjectDto item)
            {
                var shapes = item.BlendWeights?.Length ??
                    tracks.Max(track => track.BlendShape) + 1;
                var times = tracks[0].Times;
                var values = new float[times.Length * shapes];
                for (var row = 0; row < times.Length; row++)
                {
                    for (var shape = 0; shape < shapes; shape++)
                    {
                        values[row * shapes + shape] = item.BlendWeights != null
                            ? item.BlendWeights[shape]
                            : 0;
                    }
                    // Tracks whose shape index is outside the row width are dropped.
                    foreach (var track in tracks.Where(track => track.BlendShape < shapes))
                        values[row * shapes + track.BlendShape] = ValueAt(track, times[row]);
                }
                return values;
            }

            /// <summary>
            /// Samples a track at a time. After the last key it holds the last value; at or before
            /// the first key it returns the first. Stepped tracks take the earlier key. Otherwise
            /// it interpolates linearly: times [0, 1], values [0, 10] at 0.25 give 2.5.
            /// </summary>
            static float ValueAt(ModelTrackDto track, float time)
            {
                var index = Array.FindIndex(track.Times, each => each >= time);
                if (index < 0) return track.Values[track.Values.Length - 1];
                if (index == 0 || track.Times[index] == time) return track.Values[index];
                if (track.IsStepped) return track.Values[index - 1];
                var amount = (time - track.Times[index - 1]) /
                             (track.Times[index] - track.Times[index - 1]);
                return track.Values[index - 1] + (track.Values[index] - track.Values[index - 1]) * amount;
            }

            int Add(float[] values, string type, int size, bool hasBounds = false)
            {
                // Element count is the float count divided by the components per element, e.g. 12
                // floats as VEC3 give count 4.
                var index = Add(Bytes(values, 4), Float, values.Length / size, type);
                if (hasBounds) AddBounds((JObject)_accessors[index], values, size);
                return index;
            }

            static void AddBounds(JObject accessor, float[] values, int size)
            {
                // Component i % size tracks x, y, z and so on separately. An empty array yields
                // all-zero bounds instead of the float extremes.
                var minimum = Enumerable.Repeat(values.Length == 0 ? 0f : float.MaxValue, size).ToArray();
                var maximum = Enumerable.Repeat(values.Length == 0 ? 0f : float.MinValue, size).ToArray();
                for (var i = 0; i < values.Length; i++)
                {
                    minimum[i % size] = Math.Min(minimum[i % size], values[i]);
                    maximum[i % size] = Math.Max(maximum[i % size], values[i]);
                }
                accessor["min"] = Numbers(minimum);
                accessor["max"] = Numbers(maximum);
            }

            int Add(byte[] bytes, int componentType, int count, string type)
            {
                _accessors.Add(new JObject
                {
                    ["bufferView"] = AddView(bytes),
                    ["componentType"] = componentType,
                    ["count"] = count,
                    ["type"] = type
                });
                // The returned accessor index is what attributes, indices and samplers store.
                return _accessors.Count - 1;
            }

            int AddSparse(int[] vertices, Vector3[] values, int vertexCount, bool hasBounds)
            {
                var accessor = new JObject
                {
                    ["componentType"] = Float,
                    ["count"] = vertexCount,
                    ["type"] = "VEC3"
                };
                // With no changed vertices there is neither sparse data nor a bufferView, so the
                // target contributes all-zero deltas.
                if (vertices.Length > 0)
                {
                    accessor["sparse"] = new JObject
                    {
                        ["count"] = vertices.Length,
                        ["indices"] = new JObject
                        {
                            ["bufferView"] = AddView(Bytes(vertices, 4)),
                            ["componentType"] = UnsignedInt
                        },
                        ["values"] = new JObject { ["bufferView"] = AddView(Bytes(Values(values), 4)) }
                    };
                }
                // When some vertices are untouched, their zero delta is included in the bounds.
                // E.g. one vertex moved by (2, 0, 0) out of ten gives min (0, 0, 0) and max (2, 0,
                // 0).
                if (hasBounds) AddBounds(accessor, Values(vertices.Length < vertexCount ? values.Append(Vector3.Zero).ToArray() : values), 3);
                _accessors.Add(accessor);
                return _accessors.Count - 1;
            }

            int AddView(byte[] bytes)
            {
                while (_binary.Length % 4 != 0) _binary.WriteByte(0);
                _views.Add(new JObject
                {
                    ["buffer"] = 0,
                    ["byteOffset"] = (int)_binary.Length,
                    ["byteLength"] = bytes.Length
                });
                _binary.Write(bytes, 0, bytes.Length);
                return _views.Count - 1;
            }

            /// <summary>
            /// size must be the byte size of one element, e.g. 4 for float and int or 2 for ushort.
            /// BlockCopy copies the raw memory in the machine's byte order.
            /// </summary>
            static byte[] Bytes(Array values, int size)
            {
                var result = new byte[values.Length * size];
                Buffer.BlockCopy(values, 0, result, 0, result.Length);
                return result;
            }

            static float[] Values(Vector3[] vectors)
            {
                var values = new float[vectors.Length * 3];
                for (var i = 0; i < vectors.Length; i++) vectors[i].CopyTo(values, i * 3);
                return values;
            }

            static float[] Values(Matrix4x4 m)
            {
                return new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                    m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
            }

            static JArray Numbers(params float[] values)
            {
                // Floats are written as JSON numbers in parameter order.
                return new JArray(values.Select(value => new JValue(value)));
            }
        }
    }
}
