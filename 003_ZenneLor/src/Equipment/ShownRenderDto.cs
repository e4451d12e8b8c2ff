namespace VelvoVo.ZenneLor.Contracts.Equipment;

public sealed class ShownRenderDto
{
	/// <summary>PNG against black.</summary>
	public byte[]? OnBlack { get; init; }

	/// <summary>PNG against white — recovers real hollows in hair cards.</summary>
	public byte[]? OnWhite { get; init; }

	public int Width { get; init; }
	public int Height { get; init; }
}
