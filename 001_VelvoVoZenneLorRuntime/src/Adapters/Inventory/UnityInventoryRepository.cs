/*
 * Fetches the inventory list from the API for the current desktop platform and wraps it in a
 * Result, passing a failed response's error and status code through unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Inventory;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Inventory
{
    public sealed class UnityInventoryRepository : IInventoryRepository
    {
        readonly IApiClient _apiClient;

        public UnityInventoryRepository(IApiClient apiClient) => _apiClient = apiClient;

        public async Task<Result<IReadOnlyList<InventoryItemDto>>> LoadAsync()
        {
            // The platform value comes from the running player or editor, so a macOS build
            // requests platform=mac, while the engine value is fixed.
            string endpoint = $"/v1/inventory?platform={GetPlatformParam()}&engine=urp";

            var response = await _apiClient.GetAsync<InventoryItemDto[]>(endpoint);
            if (!response.IsSuccess)
                return Result<IReadOnlyList<InventoryItemDto>>.Fail(response.Error, response.StatusCode);

            return Result<IReadOnlyList<InventoryItemDto>>.Ok(response.Value);
        }

        static string GetPlatformParam()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "mac";
                // Any platform other than the two macOS targets, including Linux or mobile, maps
                // to win.
                default:
                    return "win";
            }
        }
    }
}
