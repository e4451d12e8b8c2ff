/*
 * Measures an inventory bundle asynchronously, a prefab file synchronously, or the size of an
 * image at a URL. Each measurement comes back wrapped in a Result.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Contracts.AssetAudit;

public interface IAssetInspector {
    Task<Result<AssetMeasurementDto>> InspectBundleAsync(InventoryAssetBundleDto bundle);

    Result<AssetMeasurementDto> InspectPrefab(string prefabFile);

    Task<Result<ImageSizeDto>> MeasureImageAsync(string url);
}
