/*
 * Declares the outcome, phase and flag enums that an asset audit sweep uses for each asset's
 * result, the sweep's progress and the problems it finds.
 */
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.AssetLibrary;

namespace VelvoVo.ZenneLor.Core.AssetAudit;

public enum AssetAuditOutcome
{
    Skipped,
    NotAudited,
    Passed,
    Flagged
}

public enum AssetAuditPhase
{
    Idle,
    Inspecting,
    Reviewing,
    Writing,
    Done,
    Stopped
}

public enum AuditFlag
{
    AuditPending,
    Broken,
    PivotOff,
    RootTransform,
    DetachedParts,
    MaterialErrors,
    TextureSize,
    SizeOutlier,
    MaterialCount,
    Thumbnail,
    Attribution
}
