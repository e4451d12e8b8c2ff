using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Reads what role a texture plays from the words in its filename, and finds the texture
/// of a given role that belongs to a material.
/// </summary>
public static partial class TextureRoles
{
    private static readonly char[] Separators = { '_', ' ', '-', '.' };

    /// <summary>The words that name each role in a filename.</summary>
    private static readonly Dictionary<string, TextureRole> RoleWords = new(StringComparer.Ordinal)
    {
        ["basecolor"] = TextureRole.Colour, ["basecolour"] = TextureRole.Colour,
        ["basemap"] = TextureRole.Colour, ["albedo"] = TextureRole.Colour,
        ["albedotransparency"] = TextureRole.Colour,
        ["diffuse"] = TextureRole.Colour, ["diff"] = TextureRole.Colour,
        ["color"] = TextureRole.Colour, ["colour"] = TextureRole.Colour,
        ["maintex"] = TextureRole.Colour,

        ["normal"] = TextureRole.Normal, ["normals"] = TextureRole.Normal,
        ["normalmap"] = TextureRole.Normal, ["nrm"] = TextureRole.Normal,
        ["nor"] = TextureRole.Normal, ["bump"] = TextureRole.Normal, ["bumpmap"] = TextureRole.Normal,

        ["metallicsmoothness"] = TextureRole.MetallicSmoothness, ["metallicsmooth"] = TextureRole.MetallicSmoothness,
        ["metallicgloss"] = TextureRole.MetallicSmoothness, ["metallicglossmap"] = TextureRole.MetallicSmoothness,
        ["metalsmooth"] = TextureRole.MetallicSmoothness,

        ["metallicroughness"] = TextureRole.MetallicRoughness, ["metalroughness"] = TextureRole.MetallicRoughness,
        ["metalrough"] = TextureRole.MetallicRoughness,
        ["roughnessmetallic"] = TextureRole.MetallicRoughness,
        ["occlusionroughnessmetallic"] = TextureRole.MetallicRoughness,
        ["orm"] = TextureRole.MetallicRoughness,

        ["metallic"] = TextureRole.Metallic, ["metalness"] = TextureRole.Metallic, ["metal"] = TextureRole.Metallic,
        ["roughness"] = TextureRole.Roughness, ["rough"] = TextureRole.Roughness,
        ["smoothness"] = TextureRole.Smoothness, ["smooth"] = TextureRole.Smoothness,
        ["glossiness"] = TextureRole.Smoothness, ["gloss"] = TextureRole.Smoothness,

        ["ao"] = TextureRole.Occlusion, ["mixedao"] = TextureRole.Occlusion,
        ["occlusion"] = TextureRole.Occlusion, ["ambientocclusion"] = TextureRole.Occlusion,
    };

    /// <summary>Words that say how a map is packed or wrapped, and so may follow the name that identifies it.</summary>
    private static readonly HashSet<string> Qualifiers = new(StringComparer.Ordinal)
    {
        "opengl", "ogl", "gl", "directx", "dx", "packed", "gltf",
        "roughonly", "bw", "grey", "gray", "map", "tex", "texture",
        "1k", "2k", "4k", "8k",   // resolution
    };

    public static TextureRole RoleOf(string name) => Split(name).role;

    public static string StemOf(string name) => Split(name).stem;

    public static bool IsDirectX(string name) => Words(name).Any(word => word == "directx" || word == "dx");

    /// <summary>
    /// The texture of <paramref name="role"/> this material should be shown with, from
    /// <paramref name="folder"/>, or null when there is none.
    /// </summary>
    /// <remarks>
    /// Textures sharing the base map's stem come first, then those whose stem extends it.
    /// Otherwise the one texture whose name contains the material's name is taken, or the
    /// only texture of the role. When several remain, none is guessed and
    /// <paramref name="ambiguous"/> is set.
    /// </remarks>
    public static MapTextureDto? Find(TextureRole role, MapTextureDto? baseMap, string materialName, IReadOnlyList<MapTextureDto> folder, out bool ambiguous)
    {
        ambiguous = false;

        var candidates = (folder ?? Array.Empty<MapTextureDto>())
            .Where(texture => RoleOf(texture.Name) == role)
            .ToList();

        if (candidates.Count == 0) return null;

        var stem = baseMap is not null && RoleOf(baseMap.Name) != TextureRole.Other ? StemOf(baseMap.Name) : null;

        // "{stem}_{suffix}" is this material's own set of maps, whatever else is filed
        // alongside it.
        if (stem is not null)
        {
            var exact = candidates.Where(texture => StemOf(texture.Name) == stem).ToList();
            if (exact.Count > 0) return Best(exact, baseMap!);

            var packed = candidates.Where(texture => StemOf(texture.Name).StartsWith(stem + "_", StringComparison.Ordinal)).ToList();
            if (packed.Count > 0) return Best(packed, baseMap!);
        }

        // A map named after the material rather than its base map.
        var material = Squash(MaterialWord(materialName));
        var filed = material.Length >= 3
            ? candidates.Where(texture => Squash(texture.Name).Contains(material)).ToList()
            : new List<MapTextureDto>();

        if (filed.Count == 1) return filed[0];
        if (candidates.Count == 1) return candidates[0];

        ambiguous = true;
        return null;
    }

    /// <summary>
    /// The maps in <paramref name="folder"/> that are this material's: see <see cref="IsOwn"/>.
    /// </summary>
    public static IReadOnlyList<MapTextureDto> OwnOf(MapTextureDto? baseMap, string materialPath, IReadOnlyList<MapTextureDto>? folder) =>
        (folder ?? Array.Empty<MapTextureDto>()).Where(texture => IsOwn(texture, baseMap, materialPath)).ToList();

    /// <summary>Whether <paramref name="texture"/> is this material's: filed under its base map's folder or its own, or named with its stem followed only by role words.</summary>
    public static bool IsOwn(MapTextureDto? texture, MapTextureDto? baseMap, string materialPath)
    {
        if (texture is null) return false;

        var folder = FolderOf(texture.Path);

        if (IsInFolder(folder, baseMap is not null ? FolderOf(baseMap.Path) : null)) return true;
        if (IsInFolder(folder, FolderOf(materialPath))) return true;

        var stem = baseMap is not null && RoleOf(baseMap.Name) != TextureRole.Other ? StemOf(baseMap.Name) : null;
        if (string.IsNullOrEmpty(stem)) return false;

        var map = StemOf(texture.Name);
        if (map == stem) return true;
        if (!map.StartsWith(stem + "_", StringComparison.Ordinal)) return false;

        return map.Substring(stem.Length + 1).Split('_').All(word => RoleWords.ContainsKey(word));
    }

    private static bool IsInFolder(string folder, string root) =>
        !string.IsNullOrEmpty(root) && (string.Equals(folder, root, StringComparison.OrdinalIgnoreCase) || folder.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase));

    private static MapTextureDto Best(List<MapTextureDto> textures, MapTextureDto baseMap)
    {
        var folder = FolderOf(baseMap.Path);

        return textures
            // Maps not marked DirectX first, then those beside the base map, then the
            // plainest name.
            .OrderBy(texture => IsDirectX(texture.Name) ? 1 : 0)
            .ThenBy(texture => string.Equals(FolderOf(texture.Path), folder, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(texture => Words(texture.Name).Count)
            .ThenBy(texture => texture.Name, StringComparer.OrdinalIgnoreCase)
            .First();
    }

    private static string FolderOf(string path)
    {
        var normalised = (path ?? string.Empty).Replace('\\', '/');
        var cut = normalised.LastIndexOf('/');
        return cut < 0 ? string.Empty : normalised.Substring(0, cut);
    }

    /// <summary>A material's name without its numeric words and a leading "m" word, run together.</summary>
    private static string MaterialWord(string name)
    {
        var words = Words(name).Where(word => !word.All(char.IsDigit)).ToList();
        if (words.Count > 1 && words[0] == "m") words.RemoveAt(0);
        return string.Join(string.Empty, words);
    }

    private static string Squash(string text) => new((text ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>The lower-case words of a name, split at underscores, spaces, hyphens and dots, with empty ones dropped.</summary>
    private static List<string> Words(string name) =>
        (name ?? string.Empty).ToLowerInvariant().Split(Separators, StringSplitOptions.RemoveEmptyEntries).ToList();
}
