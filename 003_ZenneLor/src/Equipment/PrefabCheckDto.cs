using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>What one AvatarCheckModels asset becomes inside an equipment's mesh swapper.</summary>
public sealed class ModelAssetDto
{
	public ModelAssetKind Kind { get; init; }

	public string? Name { get; init; }

	/// <summary>The <c>.skinned.glb</c> a normal becomes — empty for helpers.</summary>
	public string? ModelPath { get; init; }

	/// <summary>The final model's shape keys, when the set recorded them.</summary>
	public int BlendShapes { get; init; }
}

/// <summary>
/// One item the predictor flags in the equipment's asset list — the
/// columns the panel shows, with the conversions named where they were
/// made.
/// </summary>
public sealed class PrefabWarningDto
{
	/// <summary>What the check met at this node.</summary>
	public PrefabWarningKind Kind { get; init; }

	/// <summary>Path from the prefab root, for the id column.</summary>
	public string? NodePath { get; init; }

	/// <summary>The node's own name, for the object column.</summary>
	public string? NodeName { get; init; }

	/// <summary>The component type on the node.</summary>
	public string? Component { get; init; }

	/// <summary>DV assigned nothing to the component past its first reference.</summary>
	public bool IsBroken { get; init; }

	/// <summary>Local transform — kept for a predictor that judges it.</summary>
	public AxisVec3 Position { get; init; }

	public AxisVec3 Rotation { get; init; }

	public AxisVec3 Scale { get; init; }

	/// <summary>The assets a model becomes, with their target paths.</summary>
	public IReadOnlyList<ModelAssetDto>? Assets { get; init; }

	public int Animations { get; init; }

	public int ModelInstances { get; init; }

	/// <summary>Component types the conversion turned off — empty for a node left alone.</summary>
	public IReadOnlyList<string>? TurnedOff { get; init; }
}

/// <summary>
/// The predictor's findings for one equipment — the panel's warning list
/// and red rows.
/// </summary>
public sealed class PrefabCheckDto
{
	/// <summary>The equipment the findings describe, for opening the panel on.</summary>
	public string? PrefabPath { get; init; }

	public IReadOnlyList<PrefabWarningDto>? Warnings { get; init; }
}
