namespace VelvoVo.ZenneLor.Contracts.Updates
{
    // One row of the app release manifest for a platform: where to download the
    // build, its hash, size and signature.
    public sealed class AppReleaseDto
    {
        public string platform { get; init; }
        public string version { get; init; }
        public string url { get; init; }
        public string sha256 { get; init; }
        public long size { get; init; }
        public string signature { get; init; }
    }
}
