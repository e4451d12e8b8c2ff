/*
 * Names the asset library operation that is in progress, with None as its first value.
 */
namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public enum AssetOperation
{
    None,
    Copying,
    Pulling,
    Importing,
    MakingPrefab,
    Linking,
    Uploading,
    CreatingItem,
    LinkingFolder,
    RenamingItem,
    MovingToFolder,
    CopyingDvcFile,
    PushingToDvc
}
