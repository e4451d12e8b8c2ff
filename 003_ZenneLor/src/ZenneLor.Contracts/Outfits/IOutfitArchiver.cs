using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits
{
    /// <summary>
    /// Archive of one outfit, for sharing.
    /// </summary>
    public interface IOutfitArchiver
    {
        Task<Result<byte[]>> ExportAsync(string outfitId);
        /// Reads back an outfit archive from a file path.
        Task<Result<OutfitArchiveDto>> ReadArchiveFileAsync(string path);
    }
}
