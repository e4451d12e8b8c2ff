using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

public sealed class AssetBundleUploadDto
{
	/// <summary>Link to the registry item.</summary>
	public required string ItemId { get; init; }

	public required string FileName { get; init; }

	/// <summary>The AssetBundle file bytes.</summary>
	public required byte[] File { get; init; }

	/// <summary>macOS build included (<c>is_mac</c>).</summary>
	public bool IsMac { get; init; }

	/// <summary>Windows build included (<c>is_win</c>).</summary>
	public bool IsWin { get; init; }

	/// <summary>URP (Universal Render Pipeline) build included (<c>is_urp</c>).</summary>
	public bool IsUrp { get; init; }

	/// <summary>Built-in render-pipeline build included (<c>is_builtin</c>).</summary>
	public bool IsBuiltin { get; init; }

	/// <summary>
	/// Default color (#RRGGBB) per color-adjustable group found in the bundle (<c>material_group_colors</c>).
	/// </summary>
	public IReadOnlyDictionary<string, string>? ColorOverrides { get; init; }
}
