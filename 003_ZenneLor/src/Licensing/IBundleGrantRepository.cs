using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Licensing;

public interface IBundleGrantRepository
{
    Task<Result<BundleGrantDto>> GetGrantAsync(string bundleId);

    /// <summary>
    /// Redeems a loan code for a copy of the bundle's contents. Unauthenticated -
    /// the code is the whole credential. Fails on a dead, spent, or wrong-bundle code.
    /// </summary>
    Task<Result<BundleGrantDto>> RedeemLoanAsync(string loanToken);
}
