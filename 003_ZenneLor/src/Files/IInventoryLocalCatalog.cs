using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Contracts.Files;

/// <summary>
/// What has been imported on this machine, shown beside - and where it leaves
/// a gap - the list from the server.
/// </summary>
public interface IUserContentRepository
{
    Task<Result<InventoryItemDto>> SaveImageAsync(string itemId, string slotKey, string sourcePath);

    Task<Result<InventoryItemDto>> SaveVideoAsync(string itemId, string slotKey, string sourcePath);

    Task<Result<InventoryItemDto>> SaveModelAsync(
        string itemId,
        string slotKey,
        string sourcePath,
        byte[] glb,
        byte[] iconPng);

    Task<Result<bool>> RemoveAsync(string itemId);

    /// <summary>Every copy imported on this machine.</summary>
    Task<Result<IReadOnlyList<InventoryItemDto>>> LoadAllAsync();
}
