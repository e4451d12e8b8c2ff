using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// Reads a prefab's textures and packs them anew by a plan.
/// </summary>
public interface ITextureRepacker
{
    Result<RepackSourceDto> Read(string prefabPath, bool withPixels);

    Result<RepackResultDto> Apply(string prefabPath, RepackPlanDto plan);
}
