using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits;

public interface IOutfitArchiver
{
    /// <summary>
    /// An outfit in the archive format, the thumbnail in it too.
    /// </summary>
    Task<Result<byte[]>> ExportAsync(string outfitId);

    /// <summary>
    /// One outfit and its thumbnail out of a file. Refuses anything else,
    /// so an import can ask for this first and know nothing is written
    /// over somebody's files by mistake.
    /// </summary>
    Task<Result<OutfitArchiveDto>> ReadArchiveFileAsync(string path);
}
