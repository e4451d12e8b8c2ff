/*
 * Gives a prefab's name and bundle path, as returned by IItemPreviewer.DescribePrefab.
 */
namespace VelvoVo.ZenneLor.Contracts.Equipment;

public sealed class ItemPrefabDto {
    public string? Name { get; init; }

    public string? BundlePath { get; init; }
}
