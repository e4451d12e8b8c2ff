/*
 * Declares six recheck phases; Idle comes first, so it is the zero default.
 */
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetAudit;

public enum AuditTagRecheckPhase
{
    Idle,
    Checking,
    Reviewing,
    Writing,
    Done,
    Stopped
}
