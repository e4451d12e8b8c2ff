namespace VelvoVo.ZenneLor.Contracts.Models;

/// <summary>
/// The maps a material can carry.
/// </summary>
public enum ModelMapKind
{
    Colour,
    Normal,
    Metallic,
    Roughness,
    Occlusion,
    Emission
}
