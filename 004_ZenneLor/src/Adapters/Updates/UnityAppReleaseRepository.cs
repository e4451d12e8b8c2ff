/*
 * Fetches the latest release record for one platform from the control plane through the injected
 * API client, failing early with no request when the platform is missing.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Updates;
using System;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Updates
{
    /// <summary>
    /// GET /v1/app-releases/latest on the control plane for the given platform.
    /// </summary>
    public sealed class UnityAppReleaseRepository : IAppReleaseRepository
    {
        private readonly IApiClient _apiClient;

        public UnityAppReleaseRepository(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public Task<Result<AppReleaseDto>> GetLatestAsync(string platform)
        {
            // A null or empty platform returns a failed result already completed, so no HTTP call
            // is made.
            if (string.IsNullOrEmpty(platform))
                return Task.FromResult(Result<AppReleaseDto>.Fail("platform is required."));

            // Escaping keeps a platform value such as "a&b" from splitting into extra query
            // parameters.
            string path = $"/v1/app-releases/latest?platform={Uri.EscapeDataString(platform)}";
            return _apiClient.GetAsync<AppReleaseDto>(path);
        }
    }
}
