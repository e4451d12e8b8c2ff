using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.PostEffects;

public interface IPostFxRepository
{
    /// <summary>Stores a set of Post FX sliders and returns its id.</summary>
    Task<Result<string>> SavePostFxAsync(PostFxSaveDto postFx);
}
