using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Licensing;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Licensing
{
    /// <summary>
    /// Unity-side <see cref="IBundleGrantRepository"/> — signs a short-lived grant
    /// through the platform API.
    /// </summary>
    public sealed class UnityBundleGrantRepository : IBundleGrantRepository
    {
        private readonly IApiClient _apiClient;

        public UnityBundleGrantRepository(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <inheritdoc/>
        public Task<Result<BundleGrantDto>> GetGrantAsync(string bundleId)
        {
            if (string.IsNullOrEmpty(bundleId))
            {
                return Task.FromResult(Result<BundleGrantDto>.Fail("bundleId is required."));
            }

            // An empty POST body: the endpoint takes its whole input from the token
            // subject and the path segment.
            return _apiClient.PostAsync<BundleGrantDto>(
                $"/v1/assetbundles/{bundleId}/grant", new { });
        }

        /// <inheritdoc/>
        public Task<Result<BundleGrantDto>> RedeemLoanAsync(string loanToken)
        {
            // Loan issuance is not implemented server-side; there is nothing to
            // redeem.
            return Task.FromResult(Result<BundleGrantDto>.Fail(
                "Loan redemption is not available: loan issuance is not implemented server-side."));
        }
    }
}
