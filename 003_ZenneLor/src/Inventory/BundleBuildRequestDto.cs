using System;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

public sealed class BundleBuildRequestDto
{
	/// <summary>Asset path of the prefab to build.</summary>
	public required string PrefabPath { get; init; }

	/// <summary>Lower-case bundle basename (the registry lookup key).</summary>
	public required string BundleName { get; init; }

	/// <summary>Registry item this build belongs to.</summary>
	public required string ItemId { get; init; }

	public DateTime QueuedUtc { get; init; }
}
