/*
 * Names how a file compares between DVC and the workspace.
 */
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public enum DvcFileState
{
    Same,
    Differs,
    OnlyInDvc,
    OnlyInWorkspace
}
