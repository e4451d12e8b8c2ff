/*
 * Names the phases of a DVC sync, from confirming through running to done or failed.
 */
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public enum DvcSyncPhase
{
    None,
    Confirming,
    Running,
    Done,
    Failed
}
