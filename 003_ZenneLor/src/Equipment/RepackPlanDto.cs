using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// The workbench's plan back to the editor: the source command's meshes
/// in their filtered order with what to write them — the source vertices
/// the copy keeps, its UVs, and the source's own element arrays — and the
/// materials in the same order, whatever the planner ended up doing with
/// them: carried through, atlased into another material, split back where
/// the atlas had no room or no quads, or never reaching the editor at all.
/// </summary>
public sealed class RepackPlanDto
{
	public IReadOnlyList<RepackedMeshDto>? Meshes { get; init; }

	public IReadOnlyList<RepackedMaterialDto>? Materials { get; init; }
}

public sealed class RepackedMeshDto
{
	public string? Id { get; init; }

	/// <summary>Old-vertex index per new vertex, strictly increasing.</summary>
	public int[]? VertexSources { get; init; }

	/// <summary>Recomputed UVs per new vertex — zero floats when no atlas contributor is a member.</summary>
	public float[]? Uvs { get; init; }

	/// <summary>Old-vertex index arrays, one per surface of the source's closure.</summary>
	public IReadOnlyList<int[]>? Parts { get; init; }
}

public sealed class RepackedMaterialDto
{
	public string? Id { get; init; }

	/// <summary>One per texture member written - a fallback member has no crop and writes nothing here.</summary>
	public IReadOnlyList<MeshTextureDto>? Textures { get; init; }

	/// <summary>V×fragment for a tiled mesh, 1 for a straight one or a fallback.</summary>
	public float UvScaleU { get; init; } = 1f;

	public float UvScaleV { get; init; } = 1f;
}

/// <summary>
/// The written copies and what they cost, for the progress window's final
/// counts.
/// </summary>
public sealed class RepackResultDto
{
	public string? Folder { get; init; }

	public int Meshes { get; init; }

	public int Materials { get; init; }

	public int Textures { get; init; }

	/// <summary>True when the copies were also written onto the wearable's prefab.</summary>
	public bool PrefabSaved { get; init; }

	/// <summary>Degenerate triangles, unmatched parts, holes the seams left.</summary>
	public IReadOnlyList<string>? Warnings { get; init; }
}
