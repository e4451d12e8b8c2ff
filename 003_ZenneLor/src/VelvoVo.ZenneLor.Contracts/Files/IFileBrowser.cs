using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.Contracts.Files
{
    public interface IFileBrowser
    {
        /// Single-file picker. Extensions are lowercase, dot-less ("jpg").
        /// Null on cancel.
        Task<string> OpenSingleFileAsync(string title, string[] extensions);

        // Saves the given bytes as a file the user names. Null on cancel.
        Task<string> SaveFileAsync(string title, string defaultName,
            string extension, byte[] data);
    }
}
