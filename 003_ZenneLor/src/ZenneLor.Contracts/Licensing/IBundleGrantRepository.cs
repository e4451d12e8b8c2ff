using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Licensing
{
    public interface IBundleGrantRepository
    {
        /// GET /models/{id}/grant.
        Task<Result<BundleGrantDto>> GetGrantAsync(string bundleId);

        /// POST /licenses/redeem-loan — exchanges a loan token for a grant.
        Task<Result<BundleGrantDto>> RedeemLoanAsync(string loanToken);
    }
}
