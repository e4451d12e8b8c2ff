using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// What a colorful-skin shader draws where the hair crown was — the wave
/// <c>_SortedCameraPos</c> test localised to the head.
/// </summary>
public sealed class HairOccluderSettingsDto
{
	/// <summary>Live again when this goes true — the frozen overlay lifts first.</summary>
	public bool IsOn { get; init; }

	/// <summary>
	/// Where on the head the skin is cut. Tilt and height are in the head
	/// bone's own space, so they follow the head and equally work without
	/// the bone: HeadDvAddon turns them into the world sphere at the
	/// active head node.
	/// </summary>
	public OccluderShapeDto? Shape { get; init; }

	/// <summary>Equipment-slot ids whose geometry is left out of the mask and cut.</summary>
	public IReadOnlyList<string>? Excluded { get; init; }
}

/// <summary>
/// The hair-model side of the body-occluder loop — the parts offered for
/// removal, which costs the shader a pass over each, and the shape the
/// head it is worn on would clip to.
/// </summary>
public sealed class HairOccluderInfoDto
{
	public IReadOnlyList<OccluderPartDto>? Parts { get; init; }

	/// <summary>True when the tree carries the skin — the loop only makes sense there.</summary>
	public bool OnBody { get; init; }

	/// <summary>True when the hair asset ships a head-shaped mask.</summary>
	public bool HasOwn { get; init; }

	public OccluderShapeDto? OwnShape { get; init; }
}

/// <summary>
/// The inside of an equipment that can read the skin's mask — the ids the
/// shader matches by name and the mesh the panel draws (null where the
/// part cannot be placed).
/// </summary>
public sealed class OccluderModelDto
{
	public IReadOnlyList<OccluderPartDto>? Parts { get; init; }

	/// <summary>
	/// The equipment's own clothing carries the skin in the same tree — the body
	/// occluder applies to its materials rather than unioning into the head one.
	/// </summary>
	public bool OnBody { get; init; }

	/// <summary>The worn equipment has a hand-shaped occluder of its own.</summary>
	public bool HasOccluder { get; init; }

	/// <summary>The asset carries the superseded head-shaped occluder.</summary>
	public bool HasOldOccluder { get; init; }

	/// <summary>The shape and exclusions the panel opened on, for the second-instance banner.</summary>
	public OccluderRecordDto? Saved { get; init; }
}

/// <summary>One part of the worn model, offered as a hole-cutter.</summary>
public sealed class OccluderPartDto
{
	/// <summary>The node's name — what DvOccluderSubtract.Begins list and exclusion records reference.</summary>
	public string? Id { get; init; }

	/// <summary>Path from the model root, for naming the rows.</summary>
	public string? Name { get; init; }

	/// <summary>The mesh asset's name, when it is a project asset — a copy of one is offered instead.</summary>
	public string? MeshName { get; init; }

	/// <summary>Posed geometry, three floats a vertex in the model's local space.</summary>
	public float[]? Positions { get; init; }

	public int[]? Triangles { get; init; }

	/// <summary>Set when the part cannot be placed — the row still appears, greyed.</summary>
	public string? Refusal { get; init; }
}

/// <summary>
/// The occluder's own place — every distance in the model root's local
/// space, where the model's translation, rotation and scale are already
/// on the points. The height-neutral direction carries Tilt and
/// HeadLift, so the drawn sphere is the one the shader tests.
/// </summary>
public sealed class OccluderShapeDto
{
	public float Edge { get; init; }
	public float Radius { get; init; }
	public float Tilt { get; init; }
	public float Head { get; init; }
	public float Lift { get; init; }
	public float Height { get; init; }
}

/// <summary>What the worn equipment recorded when it was built.</summary>
public sealed class OccluderRecordDto
{
	public OccluderShapeDto? Shape { get; init; }
	public IReadOnlyList<string>? Excluded { get; init; }
}

/// <summary>
/// One head-shaped occluder to drawn over the model — vertices and
/// triangles, three floats a vertex in the native right-handed frame.
/// </summary>
public sealed class OccluderMeshDto
{
	public float[]? Positions { get; init; }
	public int[]? Triangles { get; init; }

	/// <summary>Horizontal scale about the head's vertical: solved = scale * (captured - head) + captured.</summary>
	public float HeadScale { get; init; }

	/// <summary>Vertical shift applied after that, positive up.</summary>
	public float HeadLift { get; init; }

	/// <summary>The HeadHeight fraction of the shader overlap, measured on this mesh.</summary>
	public float HeadHeight { get; init; }

	/// <summary>
	/// The wearer's front and up in the avatar's own frame — the shader
	/// takes Tilt along its facing and HeadLift below the bone. A
	/// zero-length tangent means the head direction stands.
	/// </summary>
	public AxisVec3 Tangent { get; init; }

	/// <summary>The copy's centre in the native avatar space — anchors the orientation gizmo.</summary>
	public AxisVec3 Centre { get; init; }

	public float Radius { get; init; }
}

/// <summary>What the copy is saved as, and whether the prefab could be written.</summary>
public sealed class OccluderResultDto
{
	public string? MeshPath { get; init; }

	public int Triangles { get; init; }

	public bool PrefabSaved { get; init; }

	public IReadOnlyList<string>? Warnings { get; init; }
}
