/*
 * Declares the states a folder sync and a DVC push can report, each of which includes an Unknown
 * case.
 */
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public enum FolderSyncState
{
    Same,
    Changed,
    New,
    Unknown
}

public enum DvcPushState
{
    Pushed,
    NotPushed,
    NotHere,
    Unknown
}
