/*
 * Names the part of a prefab transform: position, rotation or scale.
 */
namespace VelvoVo.ZenneLor.Core.AssetEditing;

public enum PrefabTransformPart
{
    Position,
    Rotation,
    Scale
}
