using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits;

/// <summary>
/// Outfits somebody else has shared, for the shop to move into the
/// participant's own list.
/// </summary>
public interface IRemoteOutfitCatalog
{
    Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync();
}
