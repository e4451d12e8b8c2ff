/*
 * Builds a new, self-contained model from chosen objects of a source model, placed under a root
 * object and a holder object named "Model" at index 1. Make filters the chosen objects and picks
 * an optional animation. With no usable animation, AddStill adds the meshes already transformed
 * into place, and merges those without blend shapes into one mesh. With an animation, AddMoving
 * copies the object hierarchy and remaps the tracks. In both cases, meshes are also transformed
 * into place for Fit, which scales, centres and may turn the holder for the target slot.
 * MaterialList copies only the materials and textures that are used, each once, into the new
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Models;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Models;

public static class ModelItems
{
    /// <summary>
    /// Bone indices and weights are stored in flat arrays, four entries per vertex, so vertex v
    /// uses entries v*4 to v*4+3.
    /// </summary>
    private const int BonesPerVertex = 4;
    /// <summary>
    /// Target length of the longest bounding-box side for each slot, used by Fit; TrackedSize is
    /// the fallback for any slot not listed.
    /// </summary>
    private const float TrackedSize = 500f;
    private const float CanvasSize = 290f;
    private const float FurnitureSize = 250f;
    private const float ForegroundSize = 430f;

    public static float LongestSideIn(string slotKey) => SlotRegistry.FromKebab(slotKey) switch
    {
        Slot.Background or Slot.WallFixtures => CanvasSize,
        Slot.Furniture => FurnitureSize,
        Slot.Foreground => ForegroundSize,
        _ => TrackedSize,
    };

    /// <summary>
    /// Slots listed here get the holder rotated half a turn about the Y axis in Fit.
    /// </summary>
    public static bool IsTurnedIn(string slotKey) => SlotRegistry.FromKebab(slotKey) switch
    {
        Slot.Background or Slot.WallFixtures or Slot.Furniture or Slot.Foreground => true,
        _ => false,
    };

    public static ModelDto? Make(ModelDto model, ModelItemOptions options)
    {
        // Keeps only in-range indices of objects that have a mesh, without duplicates and in
        // ascending order, so later steps can index parts and shown together.
        var shown = options.Objects.Where(index => index >= 0 && index < model.Objects.Count && model.Objects[index].Mesh >= 0)
            .Distinct()
            .OrderBy(index => index)
            .ToList();
        if (shown.Count == 0)
        {
            return null;
        }
        // An out-of-range animation index means a still result, not an error.
        var animation = options.Animation >= 0 && options.Animation < model.Animations.Count ? model.Animations[options.Animation] : null;
        // Kept objects are the shown objects plus their bones and every ancestor of both, which is
        // the hierarchy the animation needs.
        var kept = animation is not null ? ObjectsOf(model, shown) : null;
        var tracks = animation is not null
            ? animation.Tracks.Where(track => kept!.Contains(track.Object) && IsKept(track, options, shown)).ToList()
            : null;
        // If every track was filtered out, the animation is dropped and the still path is used
        // instead.
        animation = tracks?.Count == 0 ? null : animation;
        // Object 0 is the root named after the model, and object 1 is the holder that Fit adjusts;
        // every other object hangs below the holder.
        var item = new ModelDto { Name = model.Name };
        item.Objects.Add(new ModelObjectDto { Name = model.Name });
        item.Objects.Add(new ModelObjectDto { Name = "Model", Parent = 0 });
        var materials = new MaterialList(item, model, options.Materials);
        // When animated, rest matrices come from the pose given by each track's first values, so
        // the fitted bounds match that pose and not the stored transforms.
        var matrices = ModelMath.RestMatrices(animation is not null ? Posed(model.Objects, tracks!) : model.Objects);
        // Parts are built on both paths; on the moving path they are used only to measure bounds
        // in Fit.
        var parts = shown.Select(index => Still(model, index, matrices, options.KeepsBlendShapes)).ToList();
        if (animation is not null)
        {
            AddMoving(item, model, options, shown, kept!, animation, tracks!, materials);
        }
        else
        {
            AddStill(item, model, shown, parts, materials);
        }
        Fit(item.Objects[1], parts, options.SlotKey);
        return item;
    }

    /// <summary>
    /// Position, rotation and scale tracks are always kept; blend-shape tracks only survive when
    /// blend shapes are kept and the track drives a shown object.
    /// </summary>
    private static bool IsKept(ModelTrackDto track, ModelItemOptions options, List<int> shown) =>
        track.Target != ModelTrackTarget.BlendShape || (options.KeepsBlendShapes && shown.Contains(track.Object));

    internal static HashSet<int> ObjectsOf(ModelDto model, IReadOnlyCollection<int> shown)
    {
        var kept = new HashSet<int>();
        foreach (var index in shown.Concat(shown.SelectMany(
            index => model.Objects[index].Skin?.Bones ?? Array.Empty<int>())))
        {
            // Walks up the parent chain and stops at a negative parent or at the first node
            // already in the set, since its ancestors were added with it.
            for (var node = index; node >= 0 && kept.Add(node); node = model.Objects[node].Parent)
            {
            }
        }
        return kept;
    }

    /// <summary>
    /// Returns copies carrying only the hierarchy and transforms, so overwriting them never touches
    /// the source objects.
    /// </summary>
    private static List<ModelObjectDto> Posed(List<ModelObjectDto> objects, List<ModelTrackDto> tracks)
    {
        var posed = objects.Select(source => new ModelObjectDto
        {
            Parent = source.Parent,
            Position = source.Position,
            Rotation = source.Rotation,
            Scale = source.Scale,
        }).ToList();
        // Each transform track overwrites its object's value with the first value in the track;
        // blend-shape tracks are ignored, and a later track on the same property wins.
        foreach (var track in tracks)
        {
            var target = posed[track.Object];
            var values = track.Values;
            if (track.Target == ModelTrackTarget.Position)
            {
                target.Position = new Vector3(values[0], values[1], values[2]);
            }
            if (track.Target == ModelTrackTarget.Rotation)
            {
                target.Rotation = Quaternion.Normalize(new Quaternion(values[0], values[1], values[2], values[3]));
            }
            if (track.Target == ModelTrackTarget.Scale)
            {
                target.Scale = new Vector3(values[0], values[1], values[2]);
            }
        }
        return posed;
    }

    /// <summary>
    /// Returns a mesh already transformed into place by its object's matrix or its skin, with blend
    /// shapes either kept or baked in by WithBlendShapes.
    /// </summary>
    private static ModelMeshDto Still(ModelDto model, int index, Matrix4x4[] matrices, bool keepsBlendShapes)
    {
        var source = model.Objects[index];
        var mesh = WithBlendShapes(model.Meshes[source.Mesh], source, keepsBlendShapes);
        var places = PlacesOf(mesh, source, matrices, index);
        // Blend-shape deltas are directions, so TransformNormal drops translation; a skinned mesh
        // uses the matrix of the vertex each delta belongs to.
        Vector3[] Turned(int[] vertices, Vector3[] values) =>
            values.Select((value, index) => Vector3.TransformNormal(value, places[places.Length == 1 ? 0 : vertices[index]])).ToArray();
        var result = new ModelMeshDto
        {
            Name = source.Name,
            Positions = new Vector3[mesh.Positions.Length],
            Normals = new Vector3[mesh.Positions.Length],
            Uvs = mesh.Uvs,
            Colours = mesh.Colours,
        };
        // An unskinned mesh shares one normal matrix, computed once instead of per vertex.
        var singleNormal = places.Length == 1 ? ModelMath.NormalMatrix(places[0]) : Matrix4x4.Identity;
        for (var v = 0; v < result.Positions.Length; v++)
        {
            var place = places[places.Length == 1 ? 0 : v];
            result.Positions[v] = Vector3.Transform(mesh.Positions[v], place);
            result.Normals[v] = ModelMath.Normalized(Vector3.TransformNormal(
                mesh.Normals[v], places.Length == 1 ? singleNormal : ModelMath.NormalMatrix(place)));
        }
        foreach (var shape in mesh.BlendShapes)
        {
            result.BlendShapes.Add(new ModelBlendShapeDto
            {
                Name = shape.Name,
                Vertices = shape.Vertices,
                Positions = Turned(shape.Vertices, shape.Positions),
                Normals = shape.Normals is not null ? Turned(shape.Vertices, shape.Normals) : null,
            });
        }
        // A transform with a negative determinant mirrors the mesh and flips triangle winding.
        // Reversing the whole index list reverses each triple, e.g. [a,b,c,d,e,f] becomes
        // [f,e,d,c,b,a], which restores it.
        var mirrors = places[0].GetDeterminant() < 0;
        foreach (var part in mesh.Submeshes)
        {
            var triangles = (int[])part.Clone();
            if (mirrors)
            {
                Array.Reverse(triangles);
            }
            result.Submeshes.Add(triangles);
        }
        return result;
    }

    /// <summary>
    /// Gives one matrix for an unskinned mesh, or one blended matrix per vertex when both a skin
    /// and bone indices exist.
    /// </summary>
    private static Matrix4x4[] PlacesOf(ModelMeshDto mesh, ModelObjectDto source, Matrix4x4[] matrices, int index)
    {
        if (source.Skin is null || mesh.BoneIndices is null)
        {
            return new[] { matrices[index] };
        }
        var combined = new Matrix4x4[source.Skin.Bones.Length];
        for (var bone = 0; bone < combined.Length; bone++)
        {
            // The bind pose is applied first, then the bone's rest matrix, matching
            // System.Numerics row-vector order.
            combined[bone] = source.Skin.BindPoses[bone] * matrices[source.Skin.Bones[bone]];
        }
        var places = new Matrix4x4[mesh.Positions.Length];
        for (var v = 0; v < places.Length; v++)
        {
            // Starts from the zero matrix and adds each bone's matrix scaled by its weight, e.g.
            // weights 0.75 and 0.25 give 0.75·A + 0.25·B.
            var place = default(Matrix4x4);
            for (var i = 0; i < BonesPerVertex; i++)
            {
                var weight = mesh.BoneWeights![v * BonesPerVertex + i];
                if (weight > 0)
                {
                    place += combined[mesh.BoneIndices[v * BonesPerVertex + i]] * weight;
                }
            }
            places[v] = place;
        }
        return places;
    }

    private static ModelMeshDto WithBlendShapes(ModelMeshDto mesh, ModelObjectDto source, bool isKept)
    {
        // When shapes are kept or there are none, the same mesh instance is returned unchanged.
        if (isKept || mesh.BlendShapes.Count == 0)
        {
            return mesh;
        }
        var positions = (Vector3[])mesh.Positions.Clone();
        var normals = (Vector3[])mesh.Normals.Clone();
        // Only as many shapes as the object has weights for are applied, e.g. three shapes with
        // two weights apply the first two.
        for (var index = 0; index < Math.Min(mesh.BlendShapes.Count, source.BlendWeights?.Length ?? 0); index++)
        {
            var weight = source.BlendWeights![index];
            var shape = mesh.BlendShapes[index];
            if (weight == 0)
            {
                continue;
            }
            for (var shaped = 0; shaped < shape.Vertices.Length; shaped++)
            {
                // A weighted delta moves the vertex, e.g. weight 0.5 with delta (0,2,0) moves it
                // by (0,1,0).
                positions[shape.Vertices[shaped]] += shape.Positions[shaped] * weight;
                if (shape.Normals is not null)
                {
                    normals[shape.Vertices[shaped]] += shape.Normals[shaped] * weight;
                }
            }
        }
        // The baked mesh carries no blend shapes, and its normals are renormalized after the
        // deltas were added.
        return new ModelMeshDto
        {
            Name = mesh.Name,
            Positions = positions,
            Normals = normals.Select(ModelMath.Normalized).ToArray(),
            Uvs = mesh.Uvs,
            Colours = mesh.Colours,
            BoneIndices = mesh.BoneIndices,
            BoneWeights = mesh.BoneWeights,
            Submeshes = mesh.Submeshes,
        };
    }

    /// <summary>
    /// Meshes with blend shapes keep their own object so their weights stay editable; all others
    /// are merged, and that merged object is added last.
    /// </summary>
    private static void AddStill(ModelDto item, ModelDto model, List<int> shown, List<ModelMeshDto> parts, MaterialList materials)
    {
        var groups = new List<(ModelMeshDto Mesh, int[] Materials)>();
        void Add(ModelMeshDto mesh, int[] own, float[]? weights)
        {
            item.Objects.Add(new ModelObjectDto { Name = mesh.Name, Parent = 1, Mesh = item.Meshes.Count, Materials = own, BlendWeights = weights });
            item.Meshes.Add(mesh);
        }
        for (var group = 0; group < parts.Count; group++)
        {
            var own = materials.Of(model.Objects[shown[group]], parts[group].Submeshes.Count);
            if (parts[group].BlendShapes.Count == 0)
            {
                groups.Add((parts[group], own));
            }
            else
            {
                Add(parts[group], own, model.Objects[shown[group]].BlendWeights);
            }
        }
        if (groups.Count > 0)
        {
            var (mesh, own) = Combined(model.Name, groups);
            Add(mesh, own, null);
        }
    }

    /// <summary>
    /// Concatenates vertex data and regroups triangles so each material index gets exactly one
    /// submesh in the merged mesh.
    /// </summary>
    private static (ModelMeshDto Mesh, int[] Materials) Combined(string name, List<(ModelMeshDto Mesh, int[] Materials)> parts)
    {
        var mesh = new ModelMeshDto
        {
            Name = name,
            Positions = parts.SelectMany(entry => entry.Mesh.Positions).ToArray(),
            Normals = parts.SelectMany(entry => entry.Mesh.Normals).ToArray(),
        };
        if (parts.Any(entry => entry.Mesh.Uvs is not null))
        {
            // Parts without UVs are padded with zero vectors and parts without colours with white,
            // so every attribute array has one entry per merged vertex.
            mesh.Uvs = parts.SelectMany(entry => entry.Mesh.Uvs ?? new Vector2[entry.Mesh.Positions.Length]).ToArray();
        }
        if (parts.Any(entry => entry.Mesh.Colours is not null))
        {
            mesh.Colours = parts.SelectMany(entry => entry.Mesh.Colours ?? Enumerable.Repeat(Vector4.One, entry.Mesh.Positions.Length)).ToArray();
        }
        var submeshes = new List<List<int>>();
        var materials = new List<int>();
        var offset = 0;
        foreach (var (part, own) in parts)
        {
            for (var submesh = 0; submesh < part.Submeshes.Count; submesh++)
            {
                var place = materials.IndexOf(own[submesh]);
                if (place < 0)
                {
                    place = materials.Count;
                    materials.Add(own[submesh]);
                    submeshes.Add(new List<int>());
                }
                foreach (var triangle in part.Submeshes[submesh])
                {
                    // Indices are shifted by the vertex count of earlier parts, e.g. index 3 of a
                    // part after a 10-vertex part becomes 13.
                    submeshes[place].Add(triangle + offset);
                }
            }
            offset += part.Positions.Length;
        }
        mesh.Submeshes = submeshes.Select(list => list.ToArray()).ToList();
        return (mesh, materials.ToArray());
    }

    private static void AddMoving(
        ModelDto item,
        ModelDto model,
        ModelItemOptions options,
        List<int> shown,
        HashSet<int> kept,
        ModelAnimationDto animation,
        List<ModelTrackDto> tracks,
        MaterialList materials)
    {
        var places = new Dictionary<int, int>();
        // Ascending order means a parent must already have a new index before its child looks it
        // up; an object whose parent was not placed first throws.
        foreach (var index in kept.OrderBy(index => index))
        {
            places.Add(index, item.Objects.Count);
            var source = model.Objects[index];
            item.Objects.Add(new ModelObjectDto
            {
                Name = source.Name,
                Parent = source.Parent >= 0 ? places[source.Parent] : 1,
                Position = source.Position,
                Rotation = source.Rotation,
                Scale = source.Scale,
            });
        }
        foreach (var index in shown)
        {
            var source = model.Objects[index];
            var target = item.Objects[places[index]];
            // Meshes stay in the object's local space here, since the copied transforms and skin
            // place them.
            var mesh = WithBlendShapes(model.Meshes[source.Mesh], source, options.KeepsBlendShapes);
            target.Mesh = item.Meshes.Count;
            target.Materials = materials.Of(source, mesh.Submeshes.Count);
            target.BlendWeights = mesh.BlendShapes.Count > 0 ? source.BlendWeights : null;
            item.Meshes.Add(mesh);
            if (source.Skin is not null)
            {
                target.Skin = new ModelSkinDto
                {
                    Bones = Array.ConvertAll(source.Skin.Bones, bone => places[bone]),
                    BindPoses = source.Skin.BindPoses,
                };
            }
        }
        item.Animations.Add(new ModelAnimationDto
        {
            Name = animation.Name,
            Duration = animation.Duration,
            Tracks = tracks.Select(track => new ModelTrackDto
            {
                Object = places[track.Object],
                Target = track.Target,
                BlendShape = track.BlendShape,
                Times = track.Times,
                Values = track.Values,
                IsStepped = track.IsStepped,
            }).ToList(),
        });
    }

    /// <summary>
    /// Sets the holder's rotation, uniform scale and position from the bounds of the transformed
    /// parts.
    /// </summary>
    private static void Fit(ModelObjectDto holder, List<ModelMeshDto> parts, string slotKey)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var part in parts)
        {
            // Only vertices referenced by triangles count towards the bounds.
            foreach (var triangle in part.Submeshes.SelectMany(triangles => triangles))
            {
                min = Vector3.Min(min, part.Positions[triangle]);
                max = Vector3.Max(max, part.Positions[triangle]);
            }
        }
        var size = max - min;
        var longest = MathF.Max(size.X, MathF.Max(size.Y, size.Z));
        // A zero or infinite extent keeps scale 1. With no triangles, the size is negative, so
        // scale stays 1 and the centre works out to zero. Example: a longest side of 2 in the
        // furniture slot gives 250 / 2 = 125.
        var scale = longest is > 0 and var value && !float.IsInfinity(value) ? LongestSideIn(slotKey) / longest : 1;
        // The rotation is set before the position, because the position is derived from it.
        holder.Rotation = IsTurnedIn(slotKey) ? Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI) : Quaternion.Identity;
        holder.Scale = new Vector3(scale);
        // Scaling and turning the box centre and then negating it places the centre at the
        // holder's parent origin.
        holder.Position = -Vector3.Transform((min + max) / 2 * scale, holder.Rotation);
    }

    private sealed class MaterialList(ModelDto item, ModelDto model, IReadOnlyList<ModelMaterialDto>? materials)
    {
        private readonly ModelDto _item = item;
        private readonly ModelDto _model = model;
        /// <summary>
        /// Without a replacement list, the source model's materials are used.
        /// </summary>
        private readonly IReadOnlyList<ModelMaterialDto> _materials = materials ?? model.Materials;
        private readonly Dictionary<int, int> _places = new();
        private readonly Dictionary<int, int> _textures = new();

        public int[] Of(ModelObjectDto source, int submeshes) =>
            Enumerable.Range(0, submeshes)
                .Select(submesh => PlaceOf(submesh < (source.Materials?.Length ?? 0) ? source.Materials[submesh] : -1))
                .ToArray();

        private int PlaceOf(int index)
        {
            // Each source index, including -1, maps to one material in the new model, so repeated
            // uses share it.
            if (_places.TryGetValue(index, out var place))
            {
                return place;
            }
            // An index outside the list yields a plain default material.
            var material = index >= 0 && index < _materials.Count ? ModelMaps.Copy(_materials[index]) : new ModelMaterialDto { Name = "Material", Roughness = 0.5f, IsDoubleSided = true };
            foreach (var map in material.Maps.Values)
            {
                // Texture indices are rewritten in place to point into the new model's texture
                // list.
                map.Texture = TextureOf(map.Texture);
            }
            place = _item.Materials.Count;
            _places.Add(index, place);
            _item.Materials.Add(material);
            return place;
        }

        private int TextureOf(int index)
        {
            // Each source texture is added once, no matter how many maps use it.
            if (_textures.TryGetValue(index, out var place))
            {
                return place;
            }
            place = _item.Textures.Count;
            _textures.Add(index, place);
            _item.Textures.Add(_model.Textures[index]);
            return place;
        }
    }
}
