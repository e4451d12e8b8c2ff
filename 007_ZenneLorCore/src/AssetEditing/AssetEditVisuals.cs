/*
 * Pushes a draft prefab snapshot into the live item preview, but only when the review store's
 * shown clone has the same prefab path. After a successful preview, the root node's transform and
 * the material descriptions are written back to the store, and only when they differ from the
 * earlier snapshot.
 */
using System;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetEditing {
  internal sealed class PrefabPreview {
    private readonly IPrefabEditor _prefabEditor;
    private readonly IItemPreviewer _itemPreviewer;
    private readonly ItemReviewStore _itemReviewStore;

    public PrefabPreview(IPrefabEditor prefabEditor, IItemPreviewer itemPreviewer, ItemReviewStore itemReviewStore) {
      _prefabEditor = prefabEditor;
      _itemPreviewer = itemPreviewer;
      _itemReviewStore = itemReviewStore;
    }

    public Result<bool> Show(PrefabSnapshotDto? draft, PrefabSnapshotDto? before) {
      // With no draft or no matching shown clone, it returns Ok(false) without previewing.
      if (draft == null || _itemReviewStore.ShownClone == null || _itemReviewStore.ShownClone.PrefabPath != draft.PrefabPath) {
        return Result<bool>.Ok(false);
      }
      var preview = _prefabEditor.Preview(draft);
      if (!preview.IsSuccess) {
        return preview;
      }
      // The root node is the one with an empty Path. Since SameTransform is false for a null
      // previous, a missing earlier root still pushes the transform.
      var current = draft.Nodes?.FirstOrDefault(node => node.Path.Length == 0);
      var previous = before?.Nodes?.FirstOrDefault(node => node.Path.Length == 0);
      if (current != null && !PrefabDrafts.SameTransform(current, previous)) {
        var usesRegistry = _itemReviewStore.UsesRegistryTransform;
        // Passes the negation of UsesRegistryTransform, then reports the transform the previewer
        // ends up with.
        _itemPreviewer.SetPrefabTransform(new TransformOverride(current.Position, current.Rotation, current.Scale), !usesRegistry);
        _itemReviewStore.DefaultTransformChosen(usesRegistry, _itemPreviewer.GetTransform());
      }
      // Descriptions refresh when there is no earlier snapshot, the Materials list is a new
      // reference, or any node's slots differ.
      if (before == null || !ReferenceEquals(draft.Materials, before.Materials) || !SameSlots(draft, before)) {
        _itemReviewStore.MaterialsChanged(_itemPreviewer.DescribeMaterials());
      }
      return preview;
    }

    /// <summary>
    /// The Count check matters because Zip stops at the shorter list.
    /// </summary>
    private static bool SameSlots(PrefabSnapshotDto first, PrefabSnapshotDto second) =>
      first.Nodes.Count == second.Nodes.Count && first.Nodes.Zip(second.Nodes, (a, b) =>
        (a.Materials ?? Array.Empty<string>()).SequenceEqual(b.Materials ?? Array.Empty<string>())).All(same => same);
  }

  public static class BuiltInShaders {
    public static bool IsStandard(string shader) => shader == "Standard" || shader == "Standard (Specular setup)";
  }
}
