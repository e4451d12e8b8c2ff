/*
 * Declares the structural prefab changes, the prefab tools and the three result kinds a tool can
 * report: done, warning or error.
 */
namespace VelvoVo.ZenneLor.Core.AssetEditing;

public enum PrefabChange
{
    GiveMissingMesh,
    AddCleanRoot,
    ExtractModelAssets,
    TurnOnAll,
    ChangeMesh,
    RemoveObject
}

public enum PrefabTool
{
    FitTextures,
    MakeColourable,
    FixNormal,
    MakeTransparent,
    FixMetallic,
    MakeThumbnail
}

public enum PrefabToolOutcomeKind
{
    Done,
    Warning,
    Error
}
