/*
 * Turns a model's object tree into a flat, depth-tagged list of parts, and picks the objects,
 * materials, blend shapes and animations that go with a chosen set of object indices. Of first
 * counts the drawn objects under each object, then walks down from the roots along branches that
 * draw something. ToStartWith gives a default selection, and the other lookups accept any such
 * set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VelvoVo.ZenneLor.Contracts.Models;

namespace VelvoVo.ZenneLor.Core.Models;

public static class ModelParts
{
    /// <summary>
    /// Matches a name ending in LOD and a number from 1 up, after an underscore, space or dash, so
    /// LOD0 still counts as a main mesh.
    /// </summary>
    private static readonly Regex FartherAway = new(@"[_\s-]LOD[1-9]\d*$", RegexOptions.IgnoreCase);
    private static readonly Regex ForPhysics = new(@"^(UCX|UBX|USP|UCP)_", RegexOptions.IgnoreCase);
    /// <summary>
    /// Largest change between consecutive keys that still counts as no motion.
    /// </summary>
    private const float Still = 0.0001f;

    public static IReadOnlyList<ModelPart> Of(ModelDto model)
    {
        // For each object, its direct children and every meshed object in its subtree, including
        // itself.
        var children = model.Objects.Select(_ => new List<int>()).ToArray();
        var meshes = model.Objects.Select(_ => new List<int>()).ToArray();
        for (var index = 0; index < model.Objects.Count; index++)
        {
            if (model.Objects[index].Parent >= 0)
                children[model.Objects[index].Parent].Add(index);
            // Climbs from a meshed object through each ancestor until a negative parent, so a
            // root's list holds every drawn object under it.
            for (var up = index; up >= 0 && model.Objects[index].Mesh >= 0; up = model.Objects[up].Parent)
                meshes[up].Add(index);
        }

        var parts = new List<ModelPart>();

        // Walk top-down. A node with its own geometry is a part; a blank child rolls its
        // geometry up into it, so it stays named and nested without being its own part.
        void Walk(int index, int depth)
        {
            var node = model.Objects[index];
            var drawn = children[index].Where(child => meshes[child].Count > 0).ToList();
            // A blank node with only one drawn branch is skipped without raising depth, so chains
            // of empty wrappers collapse. A blank node with two or more drawn branches becomes a
            // zero-triangle grouping part.
            if (node.Mesh >= 0 || drawn.Count > 1)
            {
                // Triangles counts only this node's own submeshes at three indices per triangle;
                // for example, lengths 6 and 9 give 5.
                parts.Add(new ModelPart
                {
                    Object = index,
                    Name = node.Name,
                    Depth = depth,
                    Triangles = node.Mesh >= 0
                        ? model.Meshes[node.Mesh].Submeshes.Sum(triangles => triangles.Length / 3)
                        : 0,
                    Meshes = meshes[index],
                });
                depth++;
            }

            foreach (var child in drawn)
                Walk(child, depth);
        }
        // Roots with nothing drawn beneath them produce no parts.
        for (var index = 0; index < model.Objects.Count; index++)
            if (model.Objects[index].Parent < 0 && meshes[index].Count > 0)
                Walk(index, 0);
        return parts;
    }

    public static IReadOnlyCollection<int> ToStartWith(ModelDto model)
    {
        var drawn = Enumerable.Range(0, model.Objects.Count)
            .Where(index => model.Objects[index].Mesh >= 0).ToList();
        var main = drawn.Where(index => !IsExtra(model.Objects[index].Name)).ToList();
        // If every meshed object is a LOD or carries one of the four prefixes, all meshed objects
        // are used, so the result is empty only when no object has a mesh.
        return new HashSet<int>(main.Count > 0 ? main : drawn);
    }

    private static bool IsExtra(string name) =>
        FartherAway.IsMatch(name ?? string.Empty) || ForPhysics.IsMatch(name ?? string.Empty);

    /// <summary>
    /// Null material lists count as empty. Negative slots are dropped, and the result is distinct
    /// and ascending.
    /// </summary>
    public static IReadOnlyList<int> MaterialsOf(ModelDto model, IReadOnlyCollection<int> objects) =>
        objects.SelectMany(index => model.Objects[index].Materials ?? [])
            .Where(material => material >= 0).Distinct().OrderBy(material => material).ToList();

    public static IReadOnlyList<string> BlendShapesOf(ModelDto model, IReadOnlyCollection<int> objects) =>
        objects.Where(index => model.Objects[index].Mesh >= 0)
            .SelectMany(index => model.Meshes[model.Objects[index].Mesh].BlendShapes)
            .Select(shape => shape.Name).Distinct().ToList();

    public static IReadOnlyList<int> AnimationsOf(ModelDto model, IReadOnlyCollection<int> objects,
        bool withBlendShapes)
    {
        var movers = ModelItems.ObjectsOf(model, objects);
        // An animation is kept when at least one of its tracks both targets the selection and
        // changes value.
        return Enumerable.Range(0, model.Animations.Count).Where(index =>
            model.Animations[index].Tracks.Any(track => Targets(track) && IsMoving(track))).ToList();

        // An object can be a blank parent over the look one draws, so an object track counts on the
        // parts being drawn, not its own geometry. A blend shape plays only where it is kept.
        bool Targets(ModelTrackDto track) => track.Target == ModelTrackTarget.BlendShape
            ? withBlendShapes && objects.Contains(track.Object)
            : movers.Contains(track.Object);
    }

    private static bool IsMoving(ModelTrackDto track)
    {
        // Values hold one row of channels per key, and each value is compared with the same
        // channel one key back. For example, 3 keys and 9 values give 3 channels, so value 3 is
        // compared with value 0. A track with one key or none is never moving.
        var keys = track.Times.Length;
        var channels = keys > 0 ? track.Values.Length / keys : 0;
        for (var key = channels; key < track.Values.Length; key++)
            if (System.MathF.Abs(track.Values[key] - track.Values[key - channels]) > Still)
                return true;
        return false;
    }
}
