using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// An item of a model and the meshes it draws.
/// </summary>
public sealed class ModelPart
{
    /// <summary>The item's own index.</summary>
    public int Object { get; init; }

    public string Name { get; init; }

    /// <summary>How far into the model it is.</summary>
    public int Depth { get; init; }

    public int Triangles { get; init; }

    /// <summary>The meshes it draws.</summary>
    public IReadOnlyList<int> Meshes { get; init; }
}
