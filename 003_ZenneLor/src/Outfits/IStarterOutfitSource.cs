using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits;

/// <summary>
/// The sample outfits a fresh list is offered.
/// </summary>
public interface IStarterOutfitSource
{
    Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync();

    /// <summary>
    /// One outfit's thumbnail.
    /// </summary>
    Task<byte[]> ReadThumbnailAsync(string outfitId);
}
