using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Models;
using VelvoVo.ZenneLor.Core.AssetEditing;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// Which texture file serves which of a material's maps, and from which channel.
///
/// Smoothness is read inverted to serve as roughness, and a packed metallic file
/// serves both the metallic and the roughness map.
/// </summary>
public static class ModelMaps
{
    /// <summary>Every kind of map, in order.</summary>
    public static readonly IReadOnlyList<ModelMapKind> Kinds =
    [
        ModelMapKind.Colour,
        ModelMapKind.Normal,
        ModelMapKind.Metallic,
        ModelMapKind.Roughness,
        ModelMapKind.Occlusion,
        ModelMapKind.Emission
    ];

    public static bool IsNamedFor(ModelMapKind kind, string textureName)
    {
        var role = TextureRoles.RoleOf(textureName);
        return kind switch
        {
            ModelMapKind.Colour => role == TextureRole.Colour,
            ModelMapKind.Normal => role == TextureRole.Normal,
            ModelMapKind.Metallic => role == TextureRole.Metallic || IsPacked(textureName),
            ModelMapKind.Roughness => role == TextureRole.Roughness || role == TextureRole.Smoothness || IsPacked(textureName),
            ModelMapKind.Occlusion => role == TextureRole.Occlusion,
            _ => EmissionWords.Any(word => TextureRoles.StemOf(textureName).EndsWith(word, StringComparison.Ordinal)),
        };
    }

    /// <summary>How a texture's channels are to be used when no material names them otherwise.</summary>
    public static ModelMapDto MapOf(ModelMapKind kind, int texture, string textureName)
    {
        var role = TextureRoles.RoleOf(textureName);
        var map = new ModelMapDto { Texture = texture };
        switch (kind)
        {
            case ModelMapKind.Normal:
                map.IsInverted = TextureRoles.IsDirectX(textureName);
                break;
            case ModelMapKind.Metallic:
                map.Channel = role == TextureRole.MetallicRoughness ? ModelChannel.Blue : ModelChannel.Red;
                break;
            case ModelMapKind.Roughness:
                map.IsInverted = role == TextureRole.MetallicSmoothness || role == TextureRole.Smoothness;
                map.Channel = role switch
                {
                    TextureRole.MetallicRoughness => ModelChannel.Green,
                    TextureRole.MetallicSmoothness => ModelChannel.Alpha,
                    _ => ModelChannel.Red,
                };
                break;
        }
        return map;
    }

    /// <summary>Points one map at a texture, or takes it away, keeping what the selector reads.</summary>
    public static void Set(ModelMaterialDto material, ModelMaterialDto original,
        ModelMapKind kind, int texture, string textureName)
    {
        if (texture < 0)
        {
            material.Maps.Remove(kind);
        }
        else
        {
            // A map the material already had on this texture is kept as it was read;
            // any other is worked out from the texture's name.
            material.Maps[kind] = original.Maps.TryGetValue(kind, out var own) && own.Texture == texture
                ? Copy(own)
                : MapOf(kind, texture, textureName);

            if (IsPacked(textureName))
            {
                if (kind == ModelMapKind.Metallic && !material.Maps.ContainsKey(ModelMapKind.Roughness))
                    Set(material, original, ModelMapKind.Roughness, texture, textureName);
                if (kind == ModelMapKind.Roughness && !material.Maps.ContainsKey(ModelMapKind.Metallic))
                    Set(material, original, ModelMapKind.Metallic, texture, textureName);
            }
        }

        // The factors are the multipliers laid over the maps, so a map chosen here has
        // nothing held back by the value the material carried before.
        var unchanged = IsSame(material, original, kind);
        switch (kind)
        {
            case ModelMapKind.Colour:
                material.Colour = texture < 0 | unchanged
                    ? original.Colour
                    : new Vector4(1, 1, 1, original.Colour.W);
                break;
            case ModelMapKind.Metallic:
                material.Metallic = texture < 0 | unchanged ? original.Metallic : 1;
                break;
            case ModelMapKind.Roughness:
                material.Roughness = texture < 0 | unchanged ? original.Roughness : 1;
                break;
            case ModelMapKind.Emission:
                material.Emission = texture < 0 | unchanged ? original.Emission : Vector3.One;
                break;
            case ModelMapKind.Normal:
                material.NormalScale = unchanged ? original.NormalScale : 1;
                break;
            case ModelMapKind.Occlusion:
                material.OcclusionStrength = unchanged ? original.OcclusionStrength : 1;
                break;
        }
    }

    private static bool IsSame(ModelMaterialDto material, ModelMaterialDto original, ModelMapKind kind)
        => material.Maps.TryGetValue(kind, out var map) && original.Maps.TryGetValue(kind, out var own)
            && map.Texture == own.Texture;

    private static bool IsPacked(string textureName)
    {
        var role = TextureRoles.RoleOf(textureName);
        return role == TextureRole.MetallicRoughness || role == TextureRole.MetallicSmoothness;
    }

    private const int ShortestName = 3;

    /// <summary>
    /// The one stem among a group of texture stems that a material's name points to,
    /// or null when none fits, or more than one fits equally well.
    /// </summary>
    private static string? StemFor(string materialName, IReadOnlyList<string> stems)
    {
        string? Best(string word)
        {
            if (word.Length < ShortestName)
            {
                return null;
            }

            // The stems closest to the word, and only when there is one of them in first:
            // an exact match before one the word ends, before one the word is merely in,
            // and the shorter before the longer.
            var found = stems
                .Select(stem => (stem, squashed: Squash(stem)))
                .Where(entry => entry.squashed.Contains(word))
                .OrderBy(entry => entry.squashed == word ? 0
                    : entry.squashed.EndsWith(word, StringComparison.Ordinal) ? 1 : 2)
                .ThenBy(entry => entry.squashed.Length)
                .GroupBy(entry => (entry.squashed == word ? 0
                    : entry.squashed.EndsWith(word, StringComparison.Ordinal) ? 1 : 2,
                    entry.squashed.Length))
                .FirstOrDefault()?.ToList();
            return found?.Count == 1 ? found[0].stem : null;
        }

        var squashed = Squash(materialName);
        var trimmed = squashed.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        return Best(squashed) ?? Best(trimmed);
    }

    /// <summary>Letters and digits only, lower-cased, for comparing names that differ in neither.</summary>
    private static string Squash(string text)
        => new((text ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Gives each material the maps it lacks from the textures of its stem: its colour
    /// map's, or else the one its name points to.
    /// </summary>
    public static void Suggest(ModelDto model)
    {
        var textures = model.Textures
            .Select((texture, index) => new MapTextureDto { Path = index.ToString(), Name = texture.Name })
            .ToList();
        var stems = textures.Select(texture => TextureRoles.StemOf(texture.Name)).Distinct().ToList();
        foreach (var material in model.Materials)
        {
            var original = Copy(material);
            var stem = material.Maps.TryGetValue(ModelMapKind.Colour, out var colour)
                ? TextureRoles.StemOf(model.Textures[colour.Texture].Name)
                : StemFor(material.Name, stems);
            if (stem is null)
            {
                continue;
            }

            // A texture of the stem itself before one whose stem only begins with it.
            foreach (var kind in Kinds)
                Suggest(material, original, kind, textures
                    .Where(texture => IsNamedFor(kind, texture.Name))
                    .Where(texture => TextureRoles.StemOf(texture.Name) is var own
                        && (own == stem || own.StartsWith(stem + "_", StringComparison.Ordinal)))
                    .OrderBy(texture => TextureRoles.StemOf(texture.Name) == stem ? 0 : 1)
                    .ThenBy(texture => TextureRoles.IsDirectX(texture.Name) ? 1 : 0)
                    .FirstOrDefault());
        }
    }

    private static void Suggest(ModelMaterialDto material, ModelMaterialDto original,
        ModelMapKind kind, MapTextureDto? texture)
    {
        if (texture is not null && !material.Maps.ContainsKey(kind))
            Set(material, original, kind, int.Parse(texture.Path), texture.Name);
    }

    /// <summary>A copy of the material that shares none of its maps with it.</summary>
    public static ModelMaterialDto Copy(ModelMaterialDto material) => new()
    {
        Name = material.Name,
        Colour = material.Colour,
        Metallic = material.Metallic,
        Roughness = material.Roughness,
        Emission = material.Emission,
        NormalScale = material.NormalScale,
        OcclusionStrength = material.OcclusionStrength,
        Alpha = material.Alpha,
        Cutoff = material.Cutoff,
        IsDoubleSided = material.IsDoubleSided,
        IsUnlit = material.IsUnlit,
        Tiling = material.Tiling,
        Offset = material.Offset,
        Maps = material.Maps.ToDictionary(pair => pair.Key, pair => Copy(pair.Value))
    };

    private static ModelMapDto Copy(ModelMapDto map) => new()
    {
        Texture = map.Texture,
        Channel = map.Channel,
        IsInverted = map.IsInverted
    };

    private static readonly string[] EmissionWords = ["emissive", "emission", "emit", "glow"];
}
