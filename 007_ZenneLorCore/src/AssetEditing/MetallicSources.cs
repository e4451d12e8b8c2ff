using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Where the things a material slot can take as its metallic, smoothness and
/// occlusion come from. <see cref="MetallicMaps"/> says what a *bitmap* is;
/// this says which *slot* a bitmap fits and which file belongs in a slot that
/// has none.
/// </summary>
public static class MetallicSources
{
    /// <summary>
    /// What kind of smoothness bitmap one slot holds and whether it is the
    /// right kind for its role. A slot that is not the material's own is
    /// foreign and is not judged by what it holds.
    /// </summary>
    public static MetallicSlotKind Judge(MapTextureDto slot, byte[] rgba, MaterialMapsDto material)
    {
        if (!TextureRoles.IsOwn(slot, material.BaseMap, material.Path))
        {
            return MetallicSlotKind.Foreign;
        }

        var role = TextureRoles.RoleOf(slot.Name);
        if (role is TextureRole.Metallic or TextureRole.Roughness or TextureRole.Smoothness)
        {
            var held = MetallicMaps.Classify(rgba, role);
            switch (held)
            {
                case MetallicMapKind.MetallicSmoothness:
                    return role == TextureRole.Metallic
                        ? MetallicSlotKind.Unity
                        : MetallicSlotKind.Smoothness;
                case MetallicMapKind.RoughnessInAlpha:
                    return MetallicSlotKind.RoughnessInAlpha;
                case MetallicMapKind.MetallicRoughness:
                    return MetallicSlotKind.Gltf;
            }
            return role switch
            {
                TextureRole.Roughness => MetallicSlotKind.Roughness,
                TextureRole.Metallic => MetallicSlotKind.Metallic,
                _ => MetallicSlotKind.Smoothness,
            };
        }

        if (role == TextureRole.MetallicSmoothness)
        {
            return MetallicSlotKind.Unity;
        }
        if (role == TextureRole.MetallicRoughness)
        {
            return MetallicMaps.Classify(rgba, role) == MetallicMapKind.RoughnessInAlpha
                ? MetallicSlotKind.RoughnessInAlpha
                : MetallicSlotKind.Gltf;
        }
        if (role == TextureRole.Colour)
        {
            return MetallicSlotKind.Colour;
        }
        return MetallicMaps.Classify(rgba, role) == MetallicMapKind.MetallicSmoothness
            ? MetallicSlotKind.Unity
            : MetallicSlotKind.Unknown;
    }

    /// <summary>
    /// The texture that belongs in the same pack as one already chosen - same
    /// role, same stem and same folder, a non-DirectX name and then the shortest
    /// name preferred. Null when no partner exists.
    /// </summary>
    public static MapTextureDto? Partner(
        MapTextureDto texture, TextureRole role, IReadOnlyList<MapTextureDto>? folder)
    {
        var stem = TextureRoles.StemOf(texture.Name);
        var place = FolderOf(texture.Path);
        return (folder ?? Array.Empty<MapTextureDto>())
            .Where(other => !string.Equals(other.Path, texture.Path, StringComparison.OrdinalIgnoreCase))
            .Where(other => TextureRoles.RoleOf(other.Name) == role)
            .Where(other => TextureRoles.StemOf(other.Name) == stem)
            .Where(other => string.Equals(FolderOf(other.Path), place, StringComparison.OrdinalIgnoreCase))
            .OrderBy(other => TextureRoles.IsDirectX(other.Name) ? 1 : 0)
            .ThenBy(other => other.Name.Length)
            .ThenBy(other => other.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// What the material most probably wants:
    ///
    ///   metallic   - a metallic + smoothness pack, else a metallic + roughness
    ///                pack, else a bare metallic map.
    ///   smoothness - none when the metallic map is a pack, else a roughness map,
    ///                else a smoothness map.
    ///   occlusion  - only with an occlusion slot: the slot's map to pack when
    ///                there is one, else an occlusion map.
    /// </summary>
    public static (MapTextureDto? metal, MapTextureDto? smoothness, MapTextureDto? occlusion) Suggest(
        MaterialMapsDto material)
    {
        var own = TextureRoles.OwnOf(material.BaseMap, material.Path, material.Folder);
        MapTextureDto? Find(TextureRole role) =>
            TextureRoles.Find(role, material.BaseMap, material.Name, own, out _);

        var metal = Find(TextureRole.MetallicSmoothness)
                    ?? Find(TextureRole.MetallicRoughness)
                    ?? Find(TextureRole.Metallic);
        var metalRole = metal is null
            ? TextureRole.Other
            : TextureRoles.RoleOf(metal.Name);
        var metalIsPacked = metalRole is TextureRole.MetallicSmoothness or TextureRole.MetallicRoughness;
        var occlusion = material.HasOcclusionSlot
            ? OcclusionToPack(material) ?? Find(TextureRole.Occlusion)
            : null;
        return (
            metal,
            metalIsPacked ? null : Find(TextureRole.Roughness) ?? Find(TextureRole.Smoothness),
            occlusion);
    }

    /// <summary>
    /// The occlusion slot's map to pack, or null when there is none, when it
    /// is a normal map, or when it is the metallic map's own file.
    /// </summary>
    public static MapTextureDto? OcclusionToPack(MaterialMapsDto material)
    {
        // A normal map is never packed as occlusion.
        var intended = material.HasOcclusionSlot ? material.OcclusionMap : null;
        if (intended is null
            || intended.ImportedAsNormalMap
            || TextureRoles.RoleOf(intended.Name) == TextureRole.Normal)
        {
            return null;
        }
        return material.MetallicMap is null
               || !string.Equals(material.MetallicMap.Path, intended.Path, StringComparison.OrdinalIgnoreCase)
            ? intended
            : null;
    }

    /// <summary>
    /// The channel that occlusion is packed into: a metallic + roughness pack
    /// keeps it in R and every other pack in G.
    /// </summary>
    public static int OcclusionChannelOf(MapTextureDto? texture) =>
        texture is not null && TextureRoles.RoleOf(texture.Name) == TextureRole.MetallicRoughness
            ? 0
            : 1;

    /// <summary>The directory part of an archive path - "" at the root.</summary>
    private static string FolderOf(string path)
    {
        var normal = (path ?? string.Empty).Replace('\\', '/');
        var slash = normal.LastIndexOf('/');
        return slash < 0 ? string.Empty : normal[..slash];
    }
}
