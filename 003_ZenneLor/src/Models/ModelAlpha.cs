namespace VelvoVo.ZenneLor.Contracts.Models;

/// <summary>
/// How a material treats its alpha.
/// </summary>
public enum ModelAlpha
{
    Opaque,
    Cutout,
    Blend
}
