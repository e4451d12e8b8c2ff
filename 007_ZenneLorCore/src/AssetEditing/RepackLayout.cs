using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// A split's materials as the repack sees them: the source they were read from and each
/// material's information.
/// </summary>
public sealed class RepackAnalysis
{
    internal RepackAnalysis(RepackSourceDto source, IReadOnlyList<RepackMaterialInfo> materials)
    {
        Source = source;
        Materials = materials;
    }

    /// <summary>The source the materials were read from.</summary>
    public RepackSourceDto Source { get; }

    public IReadOnlyList<RepackMaterialInfo> Materials { get; }

    public RepackMaterialInfo? Find(string id) =>
        Materials.FirstOrDefault(material => material.Id == id);
}

/// <summary>One material in a repack: its record and what its dialog is allowed to offer.</summary>
public sealed class RepackMaterialInfo
{
    internal RepackMaterialInfo(RepackMaterialDto material) => Material = material;

    public RepackMaterialDto Material { get; }

    public string Id => Material.Id;

    /// <summary>The material's main map, as decoded from the source.</summary>
    public MeshTextureDto? Main { get; internal set; }

    public int Triangles => Corners.Count;

    public int SeeThrough { get; internal set; }

    public double Coverage { get; internal set; }

    /// <summary>Why the material can't be repacked. Null when it can.</summary>
    public string? Refusal { get; internal set; }

    /// <summary>The material's main map as the dialog shows it. Null when there's no main map
    /// to show.</summary>
    public byte[]? Picture { get; internal set; }

    internal List<(int Set, int Vertex, int X, int Y)> Corners { get; } = [];

    internal bool[]? SeeThroughTriangles { get; set; }
}

/// <summary>A projected repack layout and the preview picture drawn from it.</summary>
public sealed class RepackLayout
{
    public RepackChoice Choice { get; internal set; }

    public int Width { get; internal set; }

    public int Height { get; internal set; }

    public bool SameLayout { get; internal set; }

    public bool Unchanged { get; internal set; }

    public int Islands { get; internal set; }

    public byte[]? Picture { get; internal set; }

    public int PictureWidth { get; internal set; }

    public int PictureHeight { get; internal set; }

    internal double LayoutWidth { get; set; }

    internal double LayoutHeight { get; set; }

    internal int Padding { get; set; }

    internal int Align { get; set; }

    internal int[] IslandOfTriangle { get; set; }

    internal int[] MoveX { get; set; }

    internal int[] MoveY { get; set; }
}
