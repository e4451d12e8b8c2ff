using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// A source texture's import state, recorded so a change can be put back.
/// DV turns the normal-map flag and the colour-space flag off again at
/// load for every map it creates a material for.
/// </summary>
public sealed class MapTextureDto
{
	/// <summary>Project-relative path; the anchor for re-saving the import settings.</summary>
	public string? Path { get; init; }
	public string? Name { get; init; }

	/// <summary>Bump Scale - DV's load passes for every material, the file is never rewritten.</summary>
	public bool ImportedAsNormalMap { get; init; }

	/// <summary>
	/// The importer's sRGB flag - off caps shader brightness exactly as the
	/// load flip does, so a map is turned back ON before a path export.
	/// </summary>
	public bool ImportedAsColour { get; init; }

	/// <summary>Loaded size, for judging how good the picture is.</summary>
	public int Width { get; init; }
	public int Height { get; init; }
}

public sealed class MaterialMapsDto
{
	/// <summary>Project-relative path - null when the material is not an asset (a shelf created one).</summary>
	public string? Path { get; init; }
	public string? Name { get; init; }
	/// <summary>
	/// False when the material cannot be edited at all - the same protection
	/// as the shader choice, a shared material would paint its other
	/// instances.
	/// </summary>
	public bool CanEdit { get; init; }
	public bool IsLit { get; init; }

	// ── base colour (_BaseColor — the additive _Color and the whole
	// URP2/Unlit and URP2/CrossFade families carry none) ─────────────
	public MapTextureDto? BaseMap { get; init; }
	public bool IsColourable { get; init; }

	// ── normal / metallic (shared by the URP LitPass and Standard) ───
	public MapTextureDto? NormalMap { get; init; }
	public MapTextureDto? MetallicMap { get; init; }

	// ── ambient occlusion (built-in Standard only — URP has no
	// occlusion slot and packs AO into the metallic alpha) ────────────
	public bool HasOcclusionSlot { get; init; }
	public MapTextureDto? OcclusionMap { get; init; }

	// ── scalar finishes ──────────────────────────────────────────────
	/// <summary>
	/// Current metallic amount — from _Metallic, else _MetallicGlossMap.a.
	/// </summary>
	public float Metallic { get; init; }

	/// <summary>From _Smoothness / _Glossiness.</summary>
	public float Smoothness { get; init; }

	/// <summary>
	/// Surface type from the DV _Transparent channel - 0 opaque, 1
	/// transparent. Only Standard and URP2/Lightweight change anything on
	/// it.
	/// </summary>
	public bool IsTransparent { get; init; }

	/// <summary>Cut-out (DV odd id) against plain alpha blend (id 1).</summary>
	public bool IsAlphaClipped { get; init; }

	public bool SmoothnessFromBaseAlpha { get; init; }

	/// <summary>The project's map library for the editing folder, used maps first.</summary>
	public IReadOnlyList<MapTextureDto>? Used { get; init; }
	public IReadOnlyList<MapTextureDto>? Folder { get; init; }
}

/// <summary>
/// What the metallic slot takes back off when it is removed — the same
/// object the write returned, echoed through the detach rather than
/// remembered in the asset.
/// </summary>
public sealed class MetallicSlotsDto
{
	public string? MaterialPath { get; init; }

	/// <summary>
	/// The metallic slot — a bake written between the clicks is deliberately
	/// NOT here, it stays with the avatar the player had just made.
	/// </summary>
	public string? MetallicMap { get; init; }

	/// <summary>Left behind when the firmest cue said refine and this was granted.</summary>
	public string? OcclusionMap { get; init; }

	public float Metallic { get; init; }
	public float Smoothness { get; init; }
	public bool SmoothnessFromBaseAlpha { get; init; }

	/// <summary>What was explicitly taken — a map picked, or any edit to an unlit material.</summary>
	public string? GivenMap { get; init; }
}

/// <summary>
/// Echoed through the detach so both models come off together. Lit maps
/// carry a triangle mirror the FBX recomputes, hidden object-space
/// tangents and a generator ingredient no texture holds — only a prefab
/// is exact, and unity.build holds nothing else.
/// </summary>
public sealed class MetallicUndoDto
{
	public string? PrefabPath { get; init; }
	public IReadOnlyList<MetallicSlotsDto>? Materials { get; init; }

	/// <summary>Assets created whole — deleted rather than restored.</summary>
	public IReadOnlyList<string>? Made { get; init; }

	/// <summary>Assets deleted whole — put back from their snapshot.</summary>
	public IReadOnlyList<string>? Deleted { get; init; }
}
