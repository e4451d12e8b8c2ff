namespace VelvoVo.ZenneLor.Contracts.Equipment;

public sealed class MaterialCoverageDto
{
	/// <summary>
	/// Three each — the triangle's corners' UVs, the raw pixel floats 0..1 with the
	/// Standard FBX importer's invert-V already applied.
	/// </summary>
	public float[]? TriangleUvs { get; init; }

	/// <summary>
	/// The material's wrap mode along U/V at record time — <c>KTX2Coverage</c>
	/// tests seams against ClampU/ClampV, the same mode Unity declared.
	/// </summary>
	public bool RepeatU { get; init; }

	public bool RepeatV { get; init; }
}
