using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Licensing
{
    public interface IBundleDownloadRepository
    {
        /// GET /models/{id}/download-url. Returns the signed URL for this
        /// bundle; the file is then fetched directly from storage, never
        /// through the API.
        Task<Result<BundleDownloadDto>> GetDownloadUrlAsync(string bundleId);
    }
}
