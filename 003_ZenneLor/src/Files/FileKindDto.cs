using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Files;

public sealed class FileKindDto
{
	/// <summary>"Glb" etc. — resolved via FileKind.FromName.</summary>
	public required string Name { get; init; }

	/// <summary>Full extensions, lowercase, dot included.</summary>
	public required IReadOnlyList<string> Extensions { get; init; }
}
