using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Models;
namespace VelvoVo.ZenneLor.Core.Models;
/// <summary>
/// Turns FBX material nodes into ModelMaterialDto entries on the model. Materials are deduplicated
/// by node id and textures by key, so each is appended to the model at most once.
/// </summary>
internal sealed class FbxMaterials
{
    private readonly FbxScene _scene;
    private readonly ModelDto _model;
    private readonly IModelFolder? _folder;
    /// <summary>
    /// Maps a material node's first value (its id) to its position in _model.Materials. Repeated
    /// IndexOf calls for the same node therefore reuse one entry.
    /// </summary>
    private readonly Dictionary<long, int> _indices = new();
    /// <summary>
    /// Maps a texture key to its position in _model.Textures. The key is either "inside:" plus the
    /// video id or a resolved path, and matching ignores case, so two paths that differ only in
    /// case share one texture.
    /// </summary>
    private readonly Dictionary<string, int> _textures = new(StringComparer.OrdinalIgnoreCase);
    public FbxMaterials(FbxScene scene, ModelDto model, IModelFolder? folder) { _scene = scene; _model = model; _folder = folder; }
    public int IndexOf(FbxNode item)
    {
        var id = item.Long(0);
        if (_indices.TryGetValue(id, out var existing)) return existing;
        var index = _model.Materials.Count;
        _indices.Add(id, index);
        _model.Materials.Add(Read(item));
        return index;
    }
    private ModelMaterialDto Read(FbxNode item)
    {
        var properties = _scene.PropertiesOf(item);
        var opacity = OpacityOf(properties);
        // Shininess is scaled by 0.01, clamped to 0..1, then roughness is 1 minus its square root.
        // For example, Shininess 25 gives 0.25, sqrt 0.5, so roughness 0.5. A missing Shininess
        // gives roughness 1.
        var material = new ModelMaterialDto
        {
            Name = FbxScene.NameOf(item),
            Roughness = 1 - MathF.Sqrt(Math.Clamp((float)properties.Number("Shininess", 0) * 0.01f, 0, 1)),
            IsDoubleSided = true
        };
        // For each map kind, the first connection that resolves to a usable texture wins, and
        // later ones of the same kind are skipped.
        foreach (var link in _scene.ChildrenOf(item.Long(0)))
        {
            var kind = KindOf(link.Property);
            if (kind == null || material.Maps.ContainsKey(kind.Value)) continue;
            var texture = TextureAt(link.Id);
            if (texture == null) continue;
            var index = IndexOfTexture(texture);
            // A negative index means no image could be found; IndexOfTexture has already recorded
            // the name under MissingTextures.
            if (index < 0) continue;
            material.Maps[kind.Value] = ModelMaps.MapOf(kind.Value, index, _model.Textures[index].Name);
            // Only the colour map's UV scaling and translation set the material's tiling and
            // offset.
            if (kind == ModelMapKind.Colour) { material.Tiling = TilingOf(texture); material.Offset = OffsetOf(texture); }
        }
        // When a colour map exists, the base colour is white so the texture is not tinted.
        var colour = material.Maps.ContainsKey(ModelMapKind.Colour) ? Vector3.One : ColourOf(properties);
        material.Colour = new Vector4(colour, opacity);
        material.Alpha = opacity < 1 ? ModelAlpha.Blend : ModelAlpha.Opaque;
        // When a map exists, the factor is 1 so the map alone drives the value. Otherwise the
        // first own property ending in one of the listed suffixes is used, clamped to 0..1.
        material.Metallic = material.Maps.ContainsKey(ModelMapKind.Metallic) ? 1 : NumberOf(properties, 0, "|metalness", "|metallic");
        // Without a roughness map or a matching property, the Shininess-derived value from above
        // is kept.
        material.Roughness = material.Maps.ContainsKey(ModelMapKind.Roughness) ? 1 : NumberOf(properties, material.Roughness, "|roughness");
        material.Emission = material.Maps.ContainsKey(ModelMapKind.Emission) ? Vector3.One : properties.Vector("EmissiveColor", Vector3.Zero) * (float)properties.Number("EmissiveFactor", 1);
        return material;
    }
    private static float OpacityOf(FbxProperties properties)
    {
        if (properties.Has("Opacity")) return Math.Clamp((float)properties.Number("Opacity", 0), 0, 1);
        var transparency = (float)properties.Number("TransparencyFactor", 0);
        // A TransparencyFactor of 0 or below, or 1 or above, falls back to the X channel of
        // TransparentColor. If that is also outside 0..1 exclusive, the material is fully opaque.
        // For example, a factor of 0.3 gives opacity 0.7, while a factor of 1 with
        // TransparentColor X of 1 gives opacity 1.
        if (transparency <= 0 || transparency >= 1) transparency = properties.Vector("TransparentColor", Vector3.Zero).X;
        return transparency is <= 0 or >= 1 ? 1 : 1 - transparency;
    }
    private static Vector3 ColourOf(FbxProperties properties)
    {
        // DiffuseColor defaults to white, and the last own property ending in base_color or
        // baseColor overrides it. Each channel then passes through ModelMath.ToSrgb.
        var colour = properties.Vector("DiffuseColor", Vector3.One);
        foreach (var name in properties.OwnNames)
            if (name.EndsWith("|base_color", StringComparison.OrdinalIgnoreCase) || name.EndsWith("|baseColor", StringComparison.OrdinalIgnoreCase))
                colour = properties.Vector(name, colour);
        return new Vector3(ModelMath.ToSrgb(colour.X), ModelMath.ToSrgb(colour.Y), ModelMath.ToSrgb(colour.Z));
    }
    private static float NumberOf(FbxProperties properties, float otherwise, params string[] endings)
    {
        foreach (var name in properties.OwnNames)
            foreach (var ending in endings)
                if (name.EndsWith(ending, StringComparison.OrdinalIgnoreCase)) return Math.Clamp((float)properties.Number(name, otherwise), 0, 1);
        return otherwise;
    }
    private static ModelMapKind? KindOf(string? property)
    {
        if (string.IsNullOrEmpty(property)) return null;
        var p = property.ToLowerInvariant();
        // The checks run top-down, so the earlier kinds win: "NormalMap" becomes Normal. Only the
        // exact name "diffusecolor" counts as a colour map, so "DiffuseFactor" yields null.
        if (p.Contains("normal") || p.Contains("bump")) return ModelMapKind.Normal;
        if (p.Contains("emissi")) return ModelMapKind.Emission;
        if (p.Contains("metal") || p.Contains("reflectionfactor")) return ModelMapKind.Metallic;
        if (p.Contains("rough") || p.Contains("shininess") || p.Contains("gloss")) return ModelMapKind.Roughness;
        if (p.Contains("ao_map") || p.Contains("occlusion")) return ModelMapKind.Occlusion;
        if (p == "diffusecolor" || p.Contains("base_color") || p.Contains("basecolor") || p.Contains("tex_color") || p.Contains("albedo")) return ModelMapKind.Colour;
        return null;
    }
    /// <summary>
    /// Resolves the property to the texture behind it, whether the property is
    /// connected to a texture itself or to a layered texture holding one.
    /// </summary>
    private FbxNode? TextureAt(long id)
    {
        var item = _scene.Find(id);
        // For a layered texture, only its first Texture child is used.
        if (item?.Name == "LayeredTexture") return _scene.ChildrenOf(id, "Texture").FirstOrDefault();
        return item?.Name == "Texture" ? item : null;
    }
    private static Vector2 TilingOf(FbxNode texture)
    {
        var scale = texture.Doubles("ModelUVScaling");
        // A missing, short or zero scale component falls back to (1, 1).
        return scale is not null && scale.Length >= 2 && scale[0] != 0 && scale[1] != 0 ? new Vector2((float)scale[0], (float)scale[1]) : Vector2.One;
    }
    private static Vector2 OffsetOf(FbxNode texture)
    {
        var translation = texture.Doubles("ModelUVTranslation");
        return translation is not null && translation.Length >= 2 ? new Vector2((float)translation[0], (float)translation[1]) : Vector2.Zero;
    }
    private int IndexOfTexture(FbxNode texture)
    {
        var video = _scene.ChildrenOf(texture.Long(0), "Video").FirstOrDefault();
        // Candidate file names are gathered from the texture first, then its Video, reading
        // RelativeFilename, FileName and Filename in that order and dropping empty ones.
        var names = new[] { texture, video }.Where(item => item != null)
            .SelectMany(item => new[] { "RelativeFilename", "FileName", "Filename" }.Select(field => item!.Find(field)?.Text(0)))
            .Where(name => !string.IsNullOrEmpty(name)).Select(name => name!).ToList();
        var embedded = (video?.Find("Content")?.Values.FirstOrDefault()) as byte[];
        // The stem is the first candidate name, or the node name if there are none. It names an
        // embedded image and the missing-texture entry.
        var stem = names.FirstOrDefault() ?? FbxScene.NameOf(texture);
        // Readable embedded bytes take precedence over files on disk. They are keyed by the video
        // id, so textures that share one video share one texture entry.
        if (embedded is { Length: > 0 } && ModelImages.IsReadable(embedded, stem))
            return IndexOf($"inside:{video!.Long(0)}", new ModelTextureDto { Name = ModelImages.NameOf(stem), Bytes = embedded });
        foreach (var name in names)
        {
            // Each name is looked up in the folder in order; with no folder, no file can match.
            var path = _folder?.Find(name);
            if (path != null && ModelImages.IsReadable(path)) return IndexOf(path, new ModelTextureDto { Name = ModelImages.NameOf(path), Path = path });
        }
        // Backslashes are turned into slashes so that, for example, "C:\tex\wood.png" yields
        // "wood.png".
        var missing = Path.GetFileName(stem.Replace('\\', '/'));
        if (missing.Length > 0 && !_model.MissingTextures.Contains(missing)) _model.MissingTextures.Add(missing);
        return -1;
    }
    private int IndexOf(string key, ModelTextureDto texture)
    {
        if (_textures.TryGetValue(key, out var existing)) return existing;
        var index = _model.Textures.Count;
        _textures.Add(key, index);
        _model.Textures.Add(texture);
        return index;
    }
}
