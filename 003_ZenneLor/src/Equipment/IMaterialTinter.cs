/*
 * Tints a material. It describes the material, reads a texture and its coverage on a prefab, saves
 * a grey copy with a tint, and sets that copy as the base map with a base colour.
 */
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface IMaterialTinter {
    Result<TintableMaterialDto> Describe(string materialPath);
    Result<MeshTextureDto> ReadTexture(string texturePath);
    Result<MaterialCoverageDto> ReadCoverage(string prefabPath, string materialPath);
    Result<string> SaveGrey(string originalPath, string materialName, byte[] pixels, int width, int height, Rgba tint);
    Result<bool> SetBaseMap(string materialPath, string texturePath, Rgba baseColour);
}
