namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// One texture's identity and the PNG-encodable size the protocol checks
/// use: 16384 by 16384, 256 megapixels across all of them, so the encoder
/// cannot be the thing that chokes first.
/// </summary>
public sealed class MeshTextureDto
{
	/// <summary>The shader property the member is read from — _BaseMap, _BumpMap, _Gloss; null for an overlay.</summary>
	public string? Property { get; init; }

	/// <summary>The shader member's own name, for the overlay rows.</summary>
	public string? Name { get; init; }

	/// <summary>Project-relative path, for the re-apply trail.</summary>
	public string? Path { get; init; }

	/// <summary>What to do with the pixels where <see cref="Pixels"/> is null.</summary>
	public MeshTextureRole Role { get; init; }

	/// <summary>The assigned image, and where its UV rectangle sits on the atlas.</summary>
	public bool IsMain { get; init; }

	/// <summary>Natural size in pixels.</summary>
	public int Width { get; init; }
	public int Height { get; init; }

	/// <summary>
	/// 4 bytes a pixel raw RGBA, this row upward — height * width * 4. Null
	/// for an overlay; empty at the upload width. Length-known, so MessagePack's
	/// single-frame byte[] format is fine.
	/// </summary>
	public byte[]? Pixels { get; init; }

	/// <summary>Placement on the atlas, [0..1] across the mesh's U/V per image.</summary>
	public float OffsetU { get; init; }
	public float OffsetV { get; init; }

	/// <summary>
	/// UVs folded back into [0..1) to repeat the image, clamped to its
	/// edge otherwise — an under-1 scale with the wrap off still wraps.
	/// </summary>
	public bool RepeatU { get; init; } = true;
	public bool RepeatV { get; init; } = true;

	/// <summary>UV multipliers — wrap mode is a render-time property, never a texture flag.</summary>
	public float ScaleU { get; init; } = 1f;
	public float ScaleV { get; init; } = 1f;
}
