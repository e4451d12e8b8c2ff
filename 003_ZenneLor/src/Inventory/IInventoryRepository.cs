/*
 * Loads inventory items asynchronously; the list comes back wrapped in a Result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory
{
    public interface IInventoryRepository
    {
        Task<Result<IReadOnlyList<InventoryItemDto>>> LoadAsync();
    }
}
