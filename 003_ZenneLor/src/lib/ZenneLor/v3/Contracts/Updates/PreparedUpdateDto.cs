namespace VelvoVo.ZenneLor.Contracts.Updates
{
    // A release that has been unpacked into a local directory.
    public sealed class PreparedUpdateDto
    {
        public string version { get; init; }
        public string directory { get; init; }
    }
}
