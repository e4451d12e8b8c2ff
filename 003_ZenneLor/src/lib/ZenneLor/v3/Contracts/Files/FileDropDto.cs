namespace VelvoVo.ZenneLor.Contracts.Files
{
    // One user-dropped file: its absolute path and the cursor position at the drop.
    public sealed class FileDropDto
    {
        public string path { get; init; }
        public float x { get; init; }
        public float y { get; init; }
    }
}
