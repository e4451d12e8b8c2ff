using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

public interface IAssetBundleRepository
{
    Task<Result<bool>> UpdateColorOverridesAsync(
        InventoryAssetBundleDto bundle,
        IReadOnlyDictionary<string, string> colorOverrides);

    Task<Result<bool>> UpdateDefaultPositionAsync(
        InventoryAssetBundleDto bundle,
        DefaultTransformDto defaultPosition);

    /// <summary>
    /// Puts an asset bundle's manifest into the registry and returns what the
    /// registry made of it.
    /// </summary>
    Task<Result<InventoryAssetBundleDto>> UploadAsync(AssetBundleUploadDto upload);

    Task<Result<bool>> DeactivateAsync(string bundleId);
}
