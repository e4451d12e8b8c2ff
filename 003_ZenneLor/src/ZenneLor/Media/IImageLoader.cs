/*
 * Declares an asynchronous fetch of raw bytes for a URL string, with failure reported through a
 * Result.
 */
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Media;

public interface IImageLoader
{
    Task<Result<byte[]>> FetchAsync(string url);
}
