using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

/// <summary>
/// Last-fetch-wins cache of inventory items between launches, so the
/// home screen has something to show while the live request is in flight.
/// </summary>
public interface IInventoryCache
{
    Result<IReadOnlyList<InventoryItemDto>> Load();

    void Save(IReadOnlyList<InventoryItemDto> items);
}
