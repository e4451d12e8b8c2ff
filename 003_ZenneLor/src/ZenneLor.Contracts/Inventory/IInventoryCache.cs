/*
 * Loads and saves the whole inventory item list synchronously; only loading reports its outcome
 * through Result.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory
{
    public interface IInventoryCache
    {
        Result<IReadOnlyList<InventoryItemDto>> Load();
        void Save(IReadOnlyList<InventoryItemDto> items);
    }
}
