/*
 * Produces edited copies of prefab snapshots and materials by building new DTOs instead of
 * assigning to the ones passed in. A node or material is swapped in by matching Path. Colour,
 * smoothness and texture edits all go through Copy, which carries every other field across.
 * Unchanged then compares a draft with a saved snapshot: Materials and Textures by reference, and
 * nodes by index on path, transform and material list.
 */
using System;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing {
  public static class PrefabDrafts {
    /// <summary>
    /// A node replaces each entry whose Path matches, and an unmatched node is not added. Materials
    /// and Textures keep the draft's list references, so Unchanged's reference check still passes.
    /// </summary>
    public static PrefabSnapshotDto WithNode(PrefabSnapshotDto draft, PrefabNodeDto node) => new() {
      PrefabPath = draft.PrefabPath,
      Nodes = draft.Nodes.Select(existing => existing.Path == node.Path ? node : existing).ToList(),
      Materials = draft.Materials,
      Textures = draft.Textures
    };

    /// <summary>
    /// A new Materials list is built even when no Path matches, so Unchanged and PrefabPreview.Show
    /// will treat materials as changed.
    /// </summary>
    public static PrefabSnapshotDto WithMaterial(PrefabSnapshotDto draft, PrefabMaterialDto material) => new() {
      PrefabPath = draft.PrefabPath,
      Nodes = draft.Nodes,
      Materials = draft.Materials.Select(existing => existing.Path == material.Path ? material : existing).ToList(),
      Textures = draft.Textures
    };

    public static PrefabMaterialDto WithColour(PrefabMaterialDto material, Rgba? colour) =>
      Copy(material, colour, material.TexturePath, material.Textures, material.MoreTextures, material.PreviewPng);

    public static PrefabMaterialDto WithSmoothness(PrefabMaterialDto material, float smoothness) =>
      Copy(material, material.Colour, material.TexturePath, material.Textures, material.MoreTextures, material.PreviewPng, smoothness);

    public static PrefabMaterialDto WithTexture(
      PrefabMaterialDto material,
      string property,
      string texturePath,
      byte[]? previewPng
    ) {
      // Editing the material's default texture property also replaces TexturePath and PreviewPng
      // below.
      var changesDefault = property == material.TextureProperty;
      var textures = material.Textures ?? Array.Empty<PrefabMaterialTextureDto>();
      var moreTextures = material.MoreTextures ?? Array.Empty<PrefabMaterialTextureDto>();
      // A property that appears only in MoreTextures is promoted: it is appended to Textures with
      // the new path and dropped from MoreTextures. If it is already in Textures, or in neither
      // list, existing stays null.
      var existing = textures.Any(texture => texture.Property == property)
        ? null
        : moreTextures.FirstOrDefault(texture => texture.Property == property);
      // When the property is in neither list, nothing is added here, so only the default-property
      // case records the new path.
      var copiedTextures = textures.Concat(existing == null ? Array.Empty<PrefabMaterialTextureDto>() : new[] { existing })
        .Select(texture => texture.Property != property
          ? texture
          : new PrefabMaterialTextureDto {
            Property = texture.Property,
            Label = texture.Label,
            TexturePath = texturePath,
            InShader = texture.InShader
          })
        .ToList();
      return Copy(
        material,
        material.Colour,
        changesDefault ? texturePath : material.TexturePath,
        copiedTextures,
        existing == null ? material.MoreTextures : moreTextures.Where(texture => texture.Property != property).ToList(),
        changesDefault ? previewPng : material.PreviewPng
      );
    }

    /// <summary>
    /// Textures is searched first, and TexturePath is the fallback only for the default property. A
    /// null material yields null.
    /// </summary>
    public static string? TextureIn(PrefabMaterialDto? material, string property) =>
      material?.Textures?.FirstOrDefault(texture => texture.Property == property)?.TexturePath
      ?? (property == material?.TextureProperty ? material?.TexturePath : null);

    /// <summary>
    /// IsColourable stays true only while the default texture path is unchanged. A null smoothness
    /// keeps the material's own value.
    /// </summary>
    private static PrefabMaterialDto Copy(
      PrefabMaterialDto material,
      Rgba? colour,
      string texturePath,
      System.Collections.Generic.IReadOnlyList<PrefabMaterialTextureDto> textures,
      System.Collections.Generic.IReadOnlyList<PrefabMaterialTextureDto> moreTextures,
      byte[] previewPng,
      float? smoothness = null
    ) => new() {
      Path = material.Path,
      Name = material.Name,
      Shader = material.Shader,
      ColourProperty = material.ColourProperty,
      Colour = colour,
      Smoothness = smoothness ?? material.Smoothness,
      TextureProperty = material.TextureProperty,
      TexturePath = texturePath,
      Textures = textures,
      MoreTextures = moreTextures,
      PreviewPng = previewPng,
      CanEdit = material.CanEdit,
      IsUsed = material.IsUsed,
      IsTransparent = material.IsTransparent,
      IsColourable = material.IsColourable && texturePath == material.TexturePath
    };

    /// <summary>
    /// Returns false if either node is null, and compares components with exact float equality.
    /// </summary>
    public static bool SameTransform(PrefabNodeDto? first, PrefabNodeDto? second) =>
      first != null && second != null && Same(first.Position, second.Position) && Same(first.Rotation, second.Rotation) && Same(first.Scale, second.Scale);

    public static bool Unchanged(PrefabSnapshotDto? draft, PrefabSnapshotDto? saved) {
      // Because this is a reference check, any WithMaterial call marks the draft as changed even
      // if the values are equal.
      if (draft == null || saved == null || !ReferenceEquals(draft.Materials, saved.Materials) || !ReferenceEquals(draft.Textures, saved.Textures)) {
        return false;
      }
      if (draft.Nodes.Count != saved.Nodes.Count) {
        return false;
      }
      for (var index = 0; index < draft.Nodes.Count; index++) {
        var node = draft.Nodes[index];
        var other = saved.Nodes[index];
        // Nodes are paired by index, so the same nodes in a different order count as a change.
        if (!ReferenceEquals(node, other) && (
          node.Path != other.Path ||
          !SameTransform(node, other) ||
          !(node.Materials ?? Array.Empty<string>()).SequenceEqual(other.Materials ?? Array.Empty<string>())
        )) {
          return false;
        }
      }
      return true;
    }

    private static bool Same(AxisVec3 first, AxisVec3 second) =>
      first.X == second.X && first.Y == second.Y && first.Z == second.Z;
  }
}
