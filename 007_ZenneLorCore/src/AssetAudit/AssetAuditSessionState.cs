using VelvoVo.ZenneLor.Contracts.AssetAudit;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.AssetAudit;

// Everything one audit knows about one item, gathered up front so the sweep and the scans that follow work from the same facts. The icon is a Result so a failed icon read can be reported per item.
public sealed class AuditSubject
{
    public InventoryItemDto Item { get; init; }
    public RegistryItemDto Record { get; init; }
    public AssetMeasurementDto Measurement { get; init; }
    public Result<ImageSizeDto> Icon { get; init; }
}
