namespace VelvoVo.ZenneLor.Contracts.Files;

public sealed class FileDropDto
{
	public required string path { get; init; }

	/// <summary>Release point, window-content pixels (origin bottom-left, x right, y up).</summary>
	public float x { get; init; }

	public float y { get; init; }
}

public sealed class FileHashDto
{
	public required string path { get; init; }

	/// <summary>inode + size + mtime-nanoseconds; "" when the file is gone.</summary>
	public required string stamp { get; init; }

	/// <summary>Content hash, null when unavailable.</summary>
	public string? md5 { get; init; }
}
