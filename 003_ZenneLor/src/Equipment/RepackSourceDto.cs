using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// The model's uploadable subset, bent form — every mesh and material the
/// editor reaches from here, the editor's own reach everywhere above it.
/// </summary>
public sealed class RepackSourceDto
{
	public IReadOnlyList<RepackMeshDto>? Meshes { get; init; }

	public IReadOnlyList<RepackMaterialDto>? Materials { get; init; }
}

/// <summary>
/// One source mesh with the model's pose applied, plus the refusal the
/// copy would have saved around — a null Parts and a reason instead,
/// because a shared mesh the copy path cannot import marks every path
/// through it.
/// </summary>
public sealed class RepackMeshDto
{
	public string? Id { get; init; }

	public string? Name { get; init; }

	/// <summary>Posed geometry, three floats a vertex in the model's local space.</summary>
	public float[]? Positions { get; init; }

	/// <summary>Two per new vertex once a plan supplied UVs, zero floats before that.</summary>
	public float[]? Uvs { get; init; }

	/// <summary>Old-vertex index arrays, one per surface of the triangle closure.</summary>
	public IReadOnlyList<int[]>? Parts { get; init; }

	/// <summary>Material ids in slot order — a slot out of range is the copy's and must name the object.</summary>
	public IReadOnlyList<string>? Materials { get; init; }

	/// <summary>One sentence the workbench joins to its mesh's id.</summary>
	public string? Refusal { get; init; }
}

/// <summary>
/// One source material with its textures materialised — atlas members as
/// size-only crops of their planned atlas, since a crossing bleeds
/// anything more across the group.
/// </summary>
public sealed class RepackMaterialDto
{
	public string? Id { get; init; }

	public string? Name { get; init; }

	public Rgba BaseColour { get; init; } = Rgba.White;

	public bool UsesAlpha { get; init; }

	public float AlphaCutoff { get; init; }

	/// <summary>One per slot the material's shader uses.</summary>
	public IReadOnlyList<MeshTextureDto>? Textures { get; init; }

	/// <summary>One sentence the samplers that asked would each have printed.</summary>
	public string? Refusal { get; init; }
}
