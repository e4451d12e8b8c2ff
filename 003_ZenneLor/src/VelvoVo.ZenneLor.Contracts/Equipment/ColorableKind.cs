/*
 * Kinds of colorable targets that color edits can address.
 */
namespace VelvoVo.ZenneLor.Contracts.Equipment;

public enum ColorableKind {
    Image,
    RawImage,
    Material,
    MatGroupDye,
    MatGroupRoot,
    MatGroupTip,
}
