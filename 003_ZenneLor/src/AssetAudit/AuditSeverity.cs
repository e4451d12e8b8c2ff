/*
 * Grades audit findings from Info up to Error and names the asset area each one concerns.
 */
namespace VelvoVo.ZenneLor.Contracts.AssetAudit;

public enum AuditSeverity {
    Info,
    Warning,
    Error,
}

public enum AuditArea {
    Prefab,
    Mesh,
    Material,
    Texture,
}
