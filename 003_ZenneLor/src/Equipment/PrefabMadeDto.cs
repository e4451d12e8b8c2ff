using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// What turning a whole model into an avatar asset changed — the empty-filter
/// branch of <see cref="Garvolin.Avatars.Native.PrefabEditor.AdoptMesh"/>.
/// </summary>
public sealed class PrefabMadeDto
{
	public string? PrefabPath { get; init; }

	/// <summary>Renderers combined into the model's static mesh in place.</summary>
	public int Combined { get; init; }

	/// <summary>Material asset copies those renderers repointed onto.</summary>
	public int CombinedMaterials { get; init; }

	/// <summary>Renderers converted one to one from skinned to mesh filter — none of them in place, since anything in place was absorbed by the combine.</summary>
	public int Skinned { get; init; }

	/// <summary>Material asset copies the prefab was repointed onto across all of the above.</summary>
	public int Materials { get; init; }

	/// <summary>Texture assets imported as `.ktx2` copies beside the originals.</summary>
	public int Textures { get; init; }

	/// <summary>True when five centimetres or less of the model lay below the soles.</summary>
	public bool IsCentred { get; init; }

	public IReadOnlyList<string>? Warnings { get; init; }
}

/// <summary>
/// What converting a material to URP/Lit wrote — the copy's path, which the
/// model's mount surfaces are registered under in place of the original, and
/// what did not carry across from the shader.
/// </summary>
public sealed class LitConversionDto
{
	public string? MaterialPath { get; init; }

	public bool Copied { get; init; }

	public IReadOnlyList<string>? Warnings { get; init; }
}
