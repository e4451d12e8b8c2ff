using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// A material's open choice of metallic, smoothness (roughness) and occlusion
/// maps - one path per slot, each of which can be refilled on its own.
/// </summary>
public sealed class MetallicQuestion
{
    public string? MaterialPath { get; init; }

    public string? MaterialName { get; init; }

    public MetallicSlotKind? SlotKind { get; init; }

    /// <summary>The slot's own file.</summary>
    public MapTextureDto? Slot { get; init; }

    /// <summary>What the metal map's slot currently holds, when it holds one.</summary>
    public string? MetalPath { get; init; }

    public string? RoughnessPath { get; init; }

    public string? OcclusionPath { get; init; }

    /// <summary>Whether there is an occlusion to pack at all.</summary>
    public bool CanPackOcclusion { get; init; }

    /// <summary>The material's current smoothness.</summary>
    public float Smoothness { get; init; }

    public IReadOnlyCollection<string>? OwnTextures { get; init; }

    /// <summary>Whether anything is actually open.</summary>
    public bool HasChoice => MetalPath is not null || RoughnessPath is not null || OcclusionPath is not null;

    public string? PathOf(MetallicPick pick) => pick switch
    {
        MetallicPick.Roughness => RoughnessPath,
        MetallicPick.Metal => MetalPath,
        _ => OcclusionPath,
    };

    /// <summary>One slot refilled - every other slot's current value survives.</summary>
    public MetallicQuestion With(MetallicPick pick, string? path) => new()
    {
        MaterialPath = MaterialPath,
        MaterialName = MaterialName,
        SlotKind = SlotKind,
        Slot = Slot,
        MetalPath = pick == MetallicPick.Metal ? path : MetalPath,
        RoughnessPath = pick == MetallicPick.Roughness ? path : RoughnessPath,
        OcclusionPath = pick == MetallicPick.Occlusion ? path : OcclusionPath,
        CanPackOcclusion = CanPackOcclusion,
        Smoothness = Smoothness,
        OwnTextures = OwnTextures,
    };
}
