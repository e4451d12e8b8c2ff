/*
 * Records one audit finding: its severity, the area it concerns, and optional subject and detail
 * text.
 */
namespace VelvoVo.ZenneLor.Contracts.AssetAudit;

public sealed class AuditFindingDto {
    public AuditSeverity Severity { get; init; }
    public AuditArea Area { get; init; }
    public string? Subject { get; init; }
    public string? Detail { get; init; }
}
