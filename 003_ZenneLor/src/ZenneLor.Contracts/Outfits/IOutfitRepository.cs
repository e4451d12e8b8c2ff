/*
 * Declares asynchronous storage of outfits as EquippableGroupDto. Saving returns a string Result.
 * Updating, thumbnail upload and delete each take an outfit id and return a bool Result, and
 * listing yields every outfit.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits
{
    public interface IOutfitRepository
    {
        Task<Result<string>> SaveOutfitsAsync(EquippableGroupDto outfit);
        Task<Result<bool>> UpdateOutfitsAsync(string outfitId, EquippableGroupDto outfit);
        Task<Result<bool>> UploadThumbnailAsync(string outfitId, byte[] pngBytes);
        Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync();
        Task<Result<bool>> DeleteAsync(string outfitId);
    }
}
