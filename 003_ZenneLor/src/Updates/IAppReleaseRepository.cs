using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Updates
{
    public interface IAppReleaseRepository
    {
        /// GET /releases/app/latest?platform= — null value when none for that platform.
        /// The value is the newest release for the platform; the caller decides
        /// whether that release is newer than this build.
        Task<Result<AppReleaseDto>> GetLatestAsync(string platform);
    }
}
