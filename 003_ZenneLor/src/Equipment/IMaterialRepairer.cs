/*
 * Works on materials by path. It describes their maps, reads textures, saves new RGBA maps beside
 * a path, and sets normal, metallic and occlusion maps or transparency. It can delete unused
 * textures and keeps metallic undo data for each prefab, so deleted maps and metallic slots can be
 * restored or the undo data dropped.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public interface IMaterialRepairer {
    Result<MaterialMapsDto> Describe(string materialPath);
    Result<MeshTextureDto> ReadTexture(string texturePath);
    Result<string> SaveMap(string besidePath, string fileName, byte[] rgba, int width, int height, IReadOnlyCollection<string> holding);
    Result<bool> SetNormalMap(string materialPath, string texturePath);
    Result<bool> SetMetallicMap(string materialPath, string texturePath, float? smoothness);
    Result<bool> SetOcclusionMap(string materialPath, string texturePath);
    Result<bool> SetTransparent(string materialPath, bool transparent);
    Result<IReadOnlyList<string>> DeleteUnused(IReadOnlyCollection<string> texturePaths);
    Result<bool> KeepMetallicUndo(MetallicUndoDto undo);
    Result<MetallicUndoDto> MetallicUndoOf(string prefabPath);
    Result<IReadOnlyList<string>> PutBackDeletedMaps(string prefabPath);
    Result<bool> RestoreMetallic(MetallicSlotsDto slots);
    Result<bool> ForgetMetallicUndo(string prefabPath);
}
