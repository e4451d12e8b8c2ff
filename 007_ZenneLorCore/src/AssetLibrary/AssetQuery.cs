/*
 * Declares the asset kinds, the places an asset is found, and the DVC state of a new item folder.
 */
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public enum AssetKind
{
    Prefab,
    Model,
    Item
}

public enum AssetPlace
{
    Bundles,
    Registry,
    Dvc,
    Workspace
}

public enum NewItemFolderState
{
    None,
    NotInDvc,
    Changed,
    InDvc
}
