namespace VelvoVo.ZenneLor.Contracts.Updates;

// A release the app can fetch for one platform: where the bundle lives, its
// integrity hash and size, and the publisher signature over it.
public sealed class AppReleaseDto
{
    public string? platform { get; init; }
    public string? version { get; init; }
    public string? url { get; init; }
    public string? sha256 { get; init; }
    public long size { get; init; }

    // Base64-encoded publisher signature for the release.
    public string? signature { get; init; }
}

// A downloaded update waiting on disk: its version and the directory holding it.
public sealed class PreparedUpdateDto
{
    public string? version { get; init; }
    public string? directory { get; init; }
}
