using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// One candidate mesh, offered for an empty or broken filter — a project
/// asset (<see cref="InModel"/> false) or a part already in the model.
/// </summary>
public sealed class MeshChoiceDto
{
	public string? Id { get; init; }

	public string? Name { get; init; }

	public string? FilePath { get; init; }

	/// <summary>True when the mesh is already a part of the model.</summary>
	public bool InModel { get; init; }

	public int Vertices { get; init; }

	public int Triangles { get; init; }

	public int SubMeshes { get; init; }

	/// <summary>Blend-shape count, the natural-pose cue for a body part.</summary>
	public int BlendShapes { get; init; }

	public bool IsSkinned { get; init; }

	/// <summary>128-px PNG of the local-space geometry, computed worker-side.</summary>
	public byte[]? PreviewPng { get; init; }
}

/// <summary>
/// A game object of the worn asset that carries a mesh filter — the rows
/// the preview list and the adopt/shelve tools act on.
/// </summary>
public sealed class PrefabNodeMeshDto
{
	/// <summary>The holder's object path — the subtree the remove tool detaches whole.</summary>
	public string? NodeName { get; init; }

	public string? Component { get; init; }

	public MeshChoiceDto? Mesh { get; init; }

	/// <summary>The mesh reference is an orphaned asset or points at nothing.</summary>
	public bool IsBroken { get; init; }

	public int MaterialSlots { get; init; }

	public int Descendants { get; init; }

	/// <summary>One level up is where a character's clothes hang — near match or binding here leaves no dressing behind.</summary>
	public string? RemoveRefusal { get; init; }
}

/// <summary>
/// The fix-build result — what the asset and prefab now carry and what
/// the equipment file still waits on.
/// </summary>
public sealed class PrefabFixDto
{
	/// <summary>One line per item actually changed, for the history row.</summary>
	public IReadOnlyList<string>? Done { get; init; }

	public IReadOnlyList<string>? Warnings { get; init; }
}
