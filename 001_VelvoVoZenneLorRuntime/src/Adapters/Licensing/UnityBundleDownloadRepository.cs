/*
 * Fetches a bundle's download details with a GET on its download path and returns the client's
 * Result unchanged; a null or empty id yields an already-completed failed task, and no request is
 * made.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Licensing;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Licensing
{
    public sealed class UnityBundleDownloadRepository : IBundleDownloadRepository
    {
        readonly IApiClient _apiClient;

        public UnityBundleDownloadRepository(IApiClient apiClient) => _apiClient = apiClient;

        public Task<Result<BundleDownloadDto>> GetDownloadUrlAsync(string bundleId)
        {
            if (string.IsNullOrEmpty(bundleId))
                return Task.FromResult(Result<BundleDownloadDto>.Fail("bundleId is required."));

            return _apiClient.GetAsync<BundleDownloadDto>($"/v1/assetbundles/{bundleId}/download");
        }
    }
}
