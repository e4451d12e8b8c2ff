using System;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

public readonly struct ColorableDescriptor
{
	public readonly int Index;
	/// <summary>Material slot name (the canonical DvMaterialSetActive key).</summary>
	public readonly string RawName;
	/// <summary>Prettified label for the UI. Falls back to RawName when no mapping exists.</summary>
	public readonly string DisplayName;
	public readonly ColorableKind Kind;
	public readonly Rgba DefaultColor;
	/// <summary>True when the default color channels exceed 1.0 (HDR emissive/glow materials).</summary>
	public readonly bool IsHdr;

	public ColorableDescriptor(
		int index, string rawName, string displayName,
		ColorableKind kind, Rgba defaultColor, bool isHdr)
	{
		Index = index;
		RawName = rawName;
		DisplayName = displayName;
		Kind = kind;
		DefaultColor = defaultColor;
		IsHdr = isHdr;
	}
}
