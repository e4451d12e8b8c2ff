namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// One tintable material's recorded state — exact value, map path, and the
/// grey state the tint affordances branch on.
/// </summary>
public sealed class TintableMaterialDto
{
	public string? Path { get; init; }
	public string? Name { get; init; }
	public bool CanEdit { get; init; }

	/// <summary>False for a colourless shader — swatches, brightness and hue/sat greyed.</summary>
	public bool HasBaseColour { get; init; }

	public Rgba BaseColour { get; init; }

	/// <summary>The base map actually on the material — null when none is assigned.</summary>
	public string? BaseMapPath { get; init; }

	/// <summary>BaseColour is (0.5,0.5,0.5,1) — the grey colorful-skin state.</summary>
	public bool IsGrey { get; init; }

	/// <summary>Recorded original material path (null on first grey) — greying restores it.</summary>
	public string? OriginalPath { get; init; }

	/// <summary>The reserved grey-material tint.</summary>
	public Rgba GreyTint { get; init; }
}
