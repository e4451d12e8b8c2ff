/*
 * Declares an asynchronous lookup that takes a bundle id string and returns download data in a
 * Result.
 */
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Licensing;

public interface IBundleDownloadRepository
{
    Task<Result<BundleDownloadDto>> GetDownloadUrlAsync(string bundleId);
}
