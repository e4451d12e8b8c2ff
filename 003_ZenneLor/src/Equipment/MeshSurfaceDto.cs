using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>One material slot of a mesh, with its geometry, colours and textures.</summary>
public sealed class MeshSurfaceDto
{
	/// <summary>Three floats a vertex.</summary>
	public float[]? Positions { get; init; }

	public float[]? Uvs { get; init; }

	public float[]? Colours { get; init; }

	/// <summary>Old-vertex index arrays, one per surface of the triangle closure.</summary>
	public IReadOnlyList<int[]>? Parts { get; init; }

	public int Slot { get; init; }

	public string? MeshName { get; init; }

	public string? MaterialName { get; init; }

	public bool UsesAlpha { get; init; }

	public IReadOnlyList<MeshTextureDto>? Textures { get; init; }

	public Rgba BaseColour { get; init; } = Rgba.White;
}

/// <summary>The pieces a mesh splits into, and the mesh the split wrote.</summary>
public sealed class MeshSplitResultDto
{
	/// <summary>The written mesh — a "Name (copy).asset" beside the original, or "(split N)" beside the copy already being worked on.</summary>
	public string? MeshPath { get; init; }

	public int Materials { get; init; }

	public int Textures { get; init; }

	/// <summary>MeshRenderers the materials went onto.</summary>
	public int Renderers { get; init; }

	/// <summary>
	/// True when the copy was also saved onto the wearable's prefab — false
	/// when the model itself is the wearable.
	/// </summary>
	public bool PrefabSaved { get; init; }

	public IReadOnlyList<string>? Warnings { get; init; }
}

public sealed class MeshSplitDto
{
	/// <summary>Original vertex index per new vertex, 0 through the returned KeptVertices.</summary>
	public int[]? VertexSources { get; init; }

	/// <summary>
	/// Three each — the kept side blends the vertex's position with the cut
	/// loop's, so no three-dimensional view refit is needed. -1 padded.
	/// </summary>
	public int[]? BlendSources { get; init; }

	/// <summary>
	/// The cut loop's share of the blend — UVs ride this same blend first,
	/// then the copy moves: Garvolin.Avatars.Native/src/unity/mesh/MeshTransform.hpp.
	/// </summary>
	public float[]? BlendWeights { get; init; }

	/// <summary>The vertices a vertex-painted copy keeps, UVs not yet.</summary>
	public int KeptVertices { get; init; }

	/// <summary>Recomputed UVs per new vertex, when uv-group rules were given.</summary>
	public float[]? Uvs { get; init; }

	/// <summary>Old-vertex index arrays, one per surface of the triangle closure.</summary>
	public IReadOnlyList<int[]>? Parts { get; init; }

	/// <summary>The material slot being separated.</summary>
	public int Slot { get; init; }

	/// <summary>One per part, in order.</summary>
	public IReadOnlyList<MeshSplitGroupDto>? Groups { get; init; }

	/// <summary>True when the rules supplied UVs for every vertex.</summary>
	public bool Unwrapped { get; init; }
}

public sealed class MeshSplitGroupDto
{
	/// <summary>From the group rules, else "(mesh)".</summary>
	public string? Name { get; init; }

	/// <summary>The probe's pick, or the file's name — the copy's preview flat colour.</summary>
	public Rgba Colour { get; init; }

	/// <summary>One entry per distinct image — natural size and load flags.</summary>
	public IReadOnlyList<MeshTextureDto>? Textures { get; init; }
}
