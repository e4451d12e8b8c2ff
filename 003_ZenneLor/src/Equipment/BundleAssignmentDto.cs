using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// Receipt for a bundle clear — the names actually off, so the caller
/// only re-exports items that were really on one list.
/// </summary>
public sealed class BundleAssignmentDto
{
	public IReadOnlyList<string>? Cleared { get; init; }
}
