using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

/// <summary>
/// Last-fetch-wins cache of the registry snapshot between launches, so the
/// shop has something to show while the live request is in flight.
/// </summary>
public interface IRegistryCache
{
    Result<RegistrySnapshotDto> Load();

    void Save(RegistrySnapshotDto snapshot);
}
