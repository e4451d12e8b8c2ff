/*
 * Declares the contract for saving two kinds of per-bundle edits, color overrides and a default
 * position, each awaited as a Result<bool>.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory
{
    public interface IAssetBundleRepository
    {
        /// <summary>
        /// Per-bundle color overrides: keys are color-definition names,
        /// values are "#RRGGBB".
        /// </summary>
        Task<Result<bool>> UpdateColorOverridesAsync(
            InventoryAssetBundleDto bundle,
            IReadOnlyDictionary<string, string> colorOverrides);
        /// <summary>
        /// Takes the whole inventory bundle rather than its id, like UpdateColorOverridesAsync, and
        /// records a default transform for it.
        /// </summary>
        Task<Result<bool>> UpdateDefaultPositionAsync(
            InventoryAssetBundleDto bundle,
            DefaultTransformDto defaultPosition);
    }
}
