namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// What a texture on a mesh is used for.
/// </summary>
public enum MeshTextureRole
{
    Colour,
    Normal,
    Data
}
