namespace VelvoVo.ZenneLor.Contracts.Equipment;

public sealed class MeshPartDto
{
	/// <summary>Renderer object path from the prefab root.</summary>
	public string? Id { get; init; }

	/// <summary>The part's own renderer name (its last path segment).</summary>
	public string? ObjectName { get; init; }

	/// <summary>The surface's source, naming the split copy's children.</summary>
	public string? MeshName { get; init; }

	public string? MaterialName { get; init; }

	public int Slot { get; init; }

	public int Triangles { get; init; }
}
