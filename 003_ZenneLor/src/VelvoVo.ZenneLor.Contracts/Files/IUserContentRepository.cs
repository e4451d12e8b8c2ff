/*
 * Declares asynchronous storage of user-supplied image and model files for inventory items, each
 * save taking an item id, slot key and source path and returning the resulting item inside a
 * Result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Contracts.Files
{
    public interface IUserContentRepository
    {
        Task<Result<InventoryItemDto>> SaveImageAsync(string itemId, string slotKey, string sourcePath);
        Task<Result<InventoryItemDto>> SaveModelAsync(string itemId, string slotKey, string sourcePath);
        Task<Result<bool>> RemoveAsync(string itemId);
        Task<Result<IReadOnlyList<InventoryItemDto>>> LoadAllAsync();
    }
}
