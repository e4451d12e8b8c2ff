/*
 * Holds the result of auditing one asset. It records the asset path and prefab name, checks on the
 * root transform, and the root position, rotation and scale as text. It also counts renderers,
 * meshes, materials and textures, gives a triangle total and size and pivot ratios taken from the
 * bounds, and lists the findings. A separate small class carries an image's width and height, and
 * neither class contains logic.
 */
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.AssetAudit;

public sealed class AssetMeasurementDto {
    public string? BrokenReason { get; init; }

    public string? AssetPath { get; init; }

    public string? PrefabName { get; init; }

    public bool RootActive { get; init; }

    public bool RootClean { get; init; }

    public bool RootScaleUniform { get; init; }

    public bool RootScaleNegative { get; init; }

    public bool NegativeScaleInside { get; init; }

    public string? RootPosition { get; init; }

    public string? RootRotation { get; init; }

    public string? RootScale { get; init; }

    public bool IsUi { get; init; }

    public int MeshRenderers { get; init; }

    public int ParticleSystems { get; init; }

    public int NullMeshes { get; init; }

    public int SubmeshMismatches { get; init; }

    public int NullMaterialSlots { get; init; }

    /// <summary>
    /// A long holds large triangle totals that could overflow an int.
    /// </summary>
    public long Triangles { get; init; }

    public bool HasBounds { get; init; }

    public float SizeMax { get; init; }

    public float PivotOffsetRatio { get; init; }

    public bool PivotInsideBounds { get; init; }

    public float PivotAlongLongAxis { get; init; }

    public float PivotOffAxisRatio { get; init; }

    public float MaxPartGapRatio { get; init; }

    public int Materials { get; init; }

    public int Textures { get; init; }

    public int TexturesOverHouseSize { get; init; }

    public IReadOnlyList<AuditFindingDto>? Findings { get; init; }
}

public sealed class ImageSizeDto {
    public int Width { get; init; }

    public int Height { get; init; }
}
