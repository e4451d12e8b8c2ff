/*
 * Declares enums for metallic map layouts, the channel to pick, material slot kinds and texture
 * roles, which the metallic texture handling uses.
 */
namespace VelvoVo.ZenneLor.Core.AssetEditing;

public enum MetallicMapKind
{
    MetallicSmoothness,
    RoughnessInAlpha,
    MetallicRoughness,
    Greyscale
}

public enum MetallicPick
{
    Metal,
    Roughness,
    Occlusion
}

public enum MetallicSlotKind
{
    Unity,
    Gltf,
    RoughnessInAlpha,
    Metallic,
    Roughness,
    Smoothness,
    Foreign,
    Colour,
    Unknown
}

public enum TextureRole
{
    Other,
    Colour,
    Normal,
    MetallicSmoothness,
    MetallicRoughness,
    Metallic,
    Roughness,
    Smoothness,
    Occlusion
}
