/*
 * Loads the inventory list for the running desktop platform with one GET to /v1/inventory. The
 * platform and a fixed engine value are added as query parameters. The platform value is derived
 * from Unity's runtime platform on each call. A failed response is passed through with both its
 * error text and its status code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Inventory
{
    /// <summary>
    /// Unity-side <see cref="IInventoryRepository"/> — loads the platform inventory
    /// over HTTP via <see cref="IApiClient"/>. The platform parameter comes from
    /// <c>Application.platform</c>.
    /// </summary>
    public sealed class UnityInventoryRepository : IInventoryRepository
    {
        private readonly IApiClient _apiClient;

        public UnityInventoryRepository(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <inheritdoc/>
        public async Task<Result<IReadOnlyList<InventoryItemDto>>> LoadAsync()
        {
            var platform = GetPlatformParam();
            // engine is always urp here; e.g. in the macOS editor the path becomes
            // /v1/inventory?platform=mac&engine=urp.
            var path = $"/v1/inventory?platform={platform}&engine=urp";
            var response = await _apiClient.GetAsync<InventoryItemDto[]>(path);
            if (!response.IsSuccess)
            {
                return Result<IReadOnlyList<InventoryItemDto>>.Fail(
                    response.Error, response.StatusCode);
            }

            return Result<IReadOnlyList<InventoryItemDto>>.Ok(response.Value);
        }

        /// <summary>The platform query value: "mac" on macOS, "win" otherwise.</summary>
        private static string GetPlatformParam()
        {
            var platform = UnityEngine.Application.platform;
            // Every platform other than the macOS player and editor, including Linux and mobile
            // players, maps to win.
            return platform == UnityEngine.RuntimePlatform.OSXPlayer
                   || platform == UnityEngine.RuntimePlatform.OSXEditor
                ? "mac"
                : "win";
        }
    }
}
