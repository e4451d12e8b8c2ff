using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits;

/// <summary>
/// Saving, finding and deleting the participant's own outfits, online.
/// </summary>
public interface IOutfitRepository
{
    /// <summary>Returns the server-assigned id of the new outfit.</summary>
    Task<Result<string>> SaveOutfitsAsync(EquippableGroupDto outfit);

    /// <summary>The same outfit sent up with its id.</summary>
    Task<Result<bool>> UpdateOutfitsAsync(string outfitId, EquippableGroupDto outfit);

    /// <summary>Uploads the outfit's thumbnail as PNG.</summary>
    Task<Result<bool>> UploadThumbnailAsync(string outfitId, byte[] pngBytes);

    Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync();

    Task<Result<bool>> DeleteAsync(string outfitId);
}
