using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Media
{
    /// <summary>
    /// Pure image-fetch surface: GETs a thumbnail by URL and hands back the raw
    /// bytes. Sized (and cached) by the consumer. The caller owns the fallback
    /// on failure.
    /// </summary>
    public interface IImageLoader
    {
        Task<Result<byte[]>> FetchAsync(string url);
    }
}
