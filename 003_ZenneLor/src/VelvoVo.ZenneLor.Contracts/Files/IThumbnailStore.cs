namespace VelvoVo.ZenneLor.Contracts.Files
{
    public interface IThumbnailStore
    {
        /// Saves the PNG and returns its absolute path; keyHint feeds the file
        /// name. Null on invalid bytes or write failure.
        string Save(byte[] png, string keyHint = null);
    }
}
