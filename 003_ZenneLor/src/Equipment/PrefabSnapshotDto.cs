using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// One prefab subtree node as the native side reads it — materials by
/// asset path, so the two sides can join tree rows to material entries.
/// </summary>
public sealed class PrefabNodeDto
{
	public string Path { get; init; }

	public string Name { get; init; }

	public int Depth { get; init; }

	/// <summary>The node's own local position for the inspector's Transform section.</summary>
	public AxisVec3 Position { get; init; }

	public AxisVec3 Rotation { get; init; }

	public AxisVec3 Scale { get; init; }

	/// <summary>Renderer only — asset paths of the shared materials.</summary>
	public IReadOnlyList<string>? Materials { get; init; }

	/// <summary>True when the node carries a MeshFilter.</summary>
	public bool HasMesh { get; init; }
}

/// <summary>
/// One slot of the material DV substitutes at play time — what editing
/// it changes under the mirror's clothing.
/// </summary>
public sealed class PrefabMaterialTextureDto
{
	/// <summary>The exposed shader property.</summary>
	public string? Property { get; init; }

	/// <summary>Inspector label from the shader.</summary>
	public string? Label { get; init; }

	/// <summary>Project-relative path of the assigned texture, null when empty.</summary>
	public string? TexturePath { get; init; }

	/// <summary>True when the keyword chain makes the shader actually read the slot.</summary>
	public bool InShader { get; init; }
}

public sealed class PrefabMaterialDto
{
	/// <summary>Project-relative path of the .mat asset, null for a scene-only material.</summary>
	public string? Path { get; init; }

	public string? Name { get; init; }

	public string? Shader { get; init; }

	/// <summary>_BaseColor or _Color, null for the colourless shaders skipped before the album.</summary>
	public string? ColourProperty { get; init; }

	public Rgba? Colour { get; init; }

	/// <summary>Scalar finish value where the shader has one, null elsewhere.</summary>
	public float? Smoothness { get; init; }

	/// <summary>The preferred texture property the thumbnail was downsampled from.</summary>
	public string? TextureProperty { get; init; }

	/// <summary>Project-relative path of the assigned texture, null when empty.</summary>
	public string? TexturePath { get; init; }

	/// <summary>
	/// Every slot of the fixed six DV adopts onto the mirror's clothing, in
	/// DV's order — including the slots the shader does not read, which a
	/// panel shows dimmed: an edit there may still be exported for another
	/// shader built off the same layout, but changes nothing here.
	/// </summary>
	public IReadOnlyList<PrefabMaterialTextureDto>? Textures { get; init; }

	/// <summary>DV's fixed adopt list, as far as this material knows it.</summary>
	public IReadOnlyList<PrefabMaterialTextureDto>? MoreTextures { get; init; }

	/// <summary>256-px PNG the Rust side downsampled — optional, the album falls back to the base colour.</summary>
	public byte[]? PreviewPng { get; init; }

	/// <summary>
	/// False when the shader recorded no paint to replay — shared by every
	/// material on it, and the album shows no editing surface.
	/// </summary>
	public bool CanEdit { get; init; }

	/// <summary>
	/// Whether the worn avatar currently uses this material, for the album's
	/// "(not in use)" labels — an alpha check against run-time copies.
	/// </summary>
	public bool IsUsed { get; init; }

	/// <summary>The shader's own opaque/transparent decision, for the draw-order cap.</summary>
	public bool IsTransparent { get; init; }

	/// <summary>
	/// True when the write reads the tint's green channel as brightness —
	/// the FBX flip's texture path does - so the window can tell the player
	/// they are painting grey, not the colour shown over the copy.
	/// </summary>
	public bool IsColourable { get; init; }
}

public sealed class PrefabTextureDto
{
	public string Path { get; init; }

	public string Name { get; init; }

	public int Width { get; init; }

	public int Height { get; init; }

	/// <summary>True when the importer has the texture flipped for Unity's maps mode.</summary>
	public bool IsNormalMap { get; init; }

	/// <summary>256-px PNG preview, optional.</summary>
	public byte[]? PreviewPng { get; init; }
}

/// <summary>
/// Everything the catalog needs about one worn avatar, decoded on the Rust
/// side — the C# side never parses the equipment file's YAML.
/// </summary>
public sealed class PrefabSnapshotDto
{
	/// <summary>Project-relative path of the equipment the catalog is showing.</summary>
	public string? PrefabPath { get; init; }

	public IReadOnlyList<PrefabNodeDto>? Nodes { get; init; }

	public IReadOnlyList<PrefabMaterialDto>? Materials { get; init; }

	public IReadOnlyList<PrefabTextureDto>? Textures { get; init; }
}

/// <summary>
/// What the worn avatar conversion reports — the predictor's blocked
/// wording, and what the tools changed.
/// </summary>
public sealed class PrefabSaveDto
{
	public int NodesChanged { get; init; }

	public int MaterialsChanged { get; init; }

	public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>
/// What the proxy fit did — for the window's green/red list, one exact
/// wording per option.
/// </summary>
public sealed class TextureFitDto
{
	public IReadOnlyList<string>? Fitted { get; init; }

	public IReadOnlyList<string>? Warnings { get; init; }
}
