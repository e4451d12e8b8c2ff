/*
 * Requests an access grant for a bundle by POSTing to its grant path and hands back the client's
 * Result unchanged. Loan redemption never contacts the server and always returns a failure. A
 * missing bundle id returns a completed failed task.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Licensing;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Licensing
{
    public sealed class UnityBundleGrantRepository : IBundleGrantRepository
    {
        readonly IApiClient _apiClient;

        public UnityBundleGrantRepository(IApiClient apiClient) => _apiClient = apiClient;

        public Task<Result<BundleGrantDto>> GetGrantAsync(string bundleId)
        {
            if (string.IsNullOrEmpty(bundleId))
                return Task.FromResult(Result<BundleGrantDto>.Fail("bundleId is required."));

            // The body is an anonymous object with no members, so the bundle id in the path is the
            // only input the server receives.
            return _apiClient.PostAsync<BundleGrantDto>($"/v1/assetbundles/{bundleId}/grant", new
            {
            });
        }

        public Task<Result<BundleGrantDto>> RedeemLoanAsync(string loanToken)
        {
            // Loan issuance is not implemented server-side, so this fails cleanly rather than
            // posting to a non-existent endpoint.
            return Task.FromResult(Result<BundleGrantDto>.Fail(
                "Loan redemption is not available: loan issuance is not implemented server-side."));
        }
    }
}
