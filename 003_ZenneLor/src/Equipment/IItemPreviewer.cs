/*
 * Shows one previewed item at a slot, taken from an inventory bundle, a built bundle or a prefab
 * file. Callers can then read and nudge its transform, describe its materials and prefab, copy it
 * to a folder, render it at a given height, or clear it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface IItemPreviewer {
    Task<Result<bool>> ShowAsync(string slotKey, InventoryAssetBundleDto bundle, TransformOverride? initialOverride);
    Task<Result<bool>> ShowBuiltAsync(string slotKey, BuiltBundleDto bundle);
    bool CanShowAt(string slotKey);
    TransformOverride? GetTransform();
    void ApplyDelta(TransformDelta delta);
    IReadOnlyList<MaterialPreviewDto> DescribeMaterials();
    ItemPrefabDto DescribePrefab();
    Result<ItemCloneDto> CloneShown(string folder);
    Result<ItemCloneDto> ShowSourceCopy(string prefabFile);
    Result<ItemCloneDto> ShowPrefab(string slotKey, string prefabFile);
    void SetPrefabTransform(TransformOverride transform, bool standOnIt);
    void Clear();
    Result<ShownRenderDto> RenderShown(int height);
}
