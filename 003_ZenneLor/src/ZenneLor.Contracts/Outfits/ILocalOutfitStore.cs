using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Outfits
{
    /// <summary>
    /// The local outfit store and its one-time first-run import.
    /// Users' local data is kept: the store retains what it had and only
    /// adds new outfit entries.
    /// </summary>
    public interface ILocalOutfitStore
    {
        /// True once the one-time first-run import has completed.
        Task<Result<bool>> IsImportedAsync();

        /// Imports all entries in one pass.
        Task<Result<int>> ImportAsync(
            IReadOnlyList<ImportedOutfitDto> outfits);
    }
}
