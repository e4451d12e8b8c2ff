using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public sealed class ModelNodeDto
{
	/// <summary>Path from the model root, "/" excluded — the selection key.</summary>
	public string? Path { get; init; }

	public string? Name { get; init; }

	public int Depth { get; init; }

	/// <summary>
	/// A row with no geometry and no materials still selects; the panel says
	/// when there is nothing to strip from it.
	/// </summary>
	public bool HasMesh { get; init; }

	public int Triangles { get; init; }

	public int Materials { get; init; }

	/// <summary>True on the renderer that is the skinned one, where there is one.</summary>
	public bool KeepsSkin { get; init; }
}

public sealed class ModelTreeDto
{
	public string? ModelPath { get; init; }

	/// <summary>
	/// One node per transform DV's own discovery walk finds — the root
	/// excluded, every subtree shown its children, the inactive hidden.
	/// </summary>
	public IReadOnlyList<ModelNodeDto>? Nodes { get; init; }
}
