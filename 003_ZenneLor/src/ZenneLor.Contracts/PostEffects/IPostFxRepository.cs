/*
 * Declares one asynchronous save of post-effect settings, returning a string Result.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.PostEffects
{
    public interface IPostFxRepository
    {
        Task<Result<string>> SavePostFxAsync(PostFxSaveDto postFx);
    }
}
