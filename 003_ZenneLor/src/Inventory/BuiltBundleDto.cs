/*
 * Records the result of one bundle build: the bundle's name plus one file record per platform,
 * each with its path, size and build time.
 */
using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

public sealed class BuiltBundleDto
{
	public required string BundleName { get; init; }

	/// <summary>One entry per produced platform file.</summary>
	public required IReadOnlyList<BuiltBundleFileDto> Files { get; init; }
}

public sealed class BuiltBundleFileDto
{
	public required BundlePlatform Platform { get; init; }

	/// <summary>Absolute file path.</summary>
	public required string Path { get; init; }

	public long Size { get; init; }
	/// <summary>
	/// Nothing here checks that the value is in UTC; only the name says so.
	/// </summary>
	public DateTime BuiltUtc { get; init; }
}
