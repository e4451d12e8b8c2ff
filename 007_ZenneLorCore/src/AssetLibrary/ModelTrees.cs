using VelvoVo.ZenneLor.Contracts.Equipment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// What the model picker works with: its meshes, and the hierarchy around them.
    /// </summary>
    public static class ModelTrees
    {
        /// <summary>The path of every mesh in the model, in the model's own order.</summary>
        public static IReadOnlyList<string> MeshPaths(ModelTreeDto? tree)
            => tree?.Nodes?.Where(node => node.HasMesh).Select(node => node.Path).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();

        /// <summary>The meshes at or below this node, in the order they're listed.</summary>
        public static IReadOnlyList<string> MeshPathsUnder(ModelTreeDto tree, string? path)
            => MeshPaths(tree).Where(each => IsAtOrBelow(each, path)).ToList();

        /// <summary>The triangles kept over the meshes ticked.</summary>
        public static int Triangles(ModelTreeDto? tree, IReadOnlyCollection<string> included)
            => tree?.Nodes?.Where(node => node.HasMesh && included.Contains(node.Path)).Sum(node => node.Triangles) ?? 0;

        /// <summary>
        /// Whether a path is the one given, or somewhere below it. Null or empty is the root:
        /// everything.
        /// </summary>
        public static bool IsAtOrBelow(string path, string? above)
            => string.IsNullOrEmpty(above) || path == above || path.StartsWith(above + "/", StringComparison.Ordinal);
    }
}
