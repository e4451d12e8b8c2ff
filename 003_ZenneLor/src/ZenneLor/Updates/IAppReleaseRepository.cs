using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Updates;

public interface IAppReleaseRepository
{
    /// <summary>The release a platform is on now, or null when the server has none to offer.</summary>
    Task<Result<AppReleaseDto?>> GetLatestAsync(string platform);
}
