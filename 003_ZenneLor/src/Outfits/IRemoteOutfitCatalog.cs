using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits
{
    /// <summary>
    /// The marketplace side of the outfit split: the outfits the account has
    /// uploaded, served by the API.
    /// </summary>
    public interface IRemoteOutfitCatalog
    {
        Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync();
    }
}
