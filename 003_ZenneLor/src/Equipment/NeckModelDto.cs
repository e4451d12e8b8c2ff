using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// The inside of an equipment that can bend along the neck — the parts
/// offered for choosing, and the suggested pivot to open the panel on.
/// </summary>
public sealed class NeckModelDto
{
	public IReadOnlyList<NeckPartDto>? Parts { get; init; }

	/// <summary>Middle of the bounds as the model stands — the ring shows even when no part qualifies, since the point is how the mesh fits the neck.</summary>
	public AxisVec3? Pivot { get; init; }
}

/// <summary>One part of the worn model, offered for bending.</summary>
public sealed class NeckPartDto
{
	/// <summary>Path from the model root — the record's key.</summary>
	public string? Id { get; init; }

	/// <summary>The last path segment, shown in the list.</summary>
	public string? Name { get; init; }

	/// <summary>The mesh's name — the copy's filename and bar-folder key.</summary>
	public string? MeshName { get; init; }

	/// <summary>Posed geometry, three floats a vertex in the model's local space — what the sweep splits triangles against.</summary>
	public float[]? Positions { get; init; }

	/// <summary>The record's selection bar is raised.</summary>
	public bool IsBent { get; init; }

	/// <summary>Set when the part cannot be bent — the row still appears, greyed.</summary>
	public string? Refusal { get; init; }
}

/// <summary>
/// One model's bend, in the avatar's own body-frame space (metres and unit
/// axes): the pivot is the middle of the neck ring, and the parts carry
/// each one's own head weight.
/// </summary>
public sealed class NeckBendDto
{
	public AxisVec3 Pivot { get; init; }

	/// <summary>One per part whose mesh is meant to bend.</summary>
	public IReadOnlyList<NeckWeightsDto>? Parts { get; init; }
}

public sealed class NeckWeightsDto
{
	public string? Id { get; init; }

	/// <summary>Per vertex, the head share in [0..1]; null for a rigid part.</summary>
	public float[]? HeadWeights { get; init; }
}

public sealed class NeckBendResultDto
{
	public int Bent { get; init; }

	public int Unbent { get; init; }

	/// <summary>The bent copies' asset paths, one per part that kept its copy.</summary>
	public IReadOnlyList<string>? MeshPaths { get; init; }

	/// <summary>True when the copies were also written back into the avatar's prefab.</summary>
	public bool PrefabSaved { get; init; }

	/// <summary>Degenerate triangles the pivot cut, parts that matched no geometry, holes where the cut left overhangs uncovered.</summary>
	public IReadOnlyList<string>? Warnings { get; init; }
}
