using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Core.Inventory;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// One catalogue item as the review list shows it: its metadata, the workflow stages recorded
    /// against it, and — once a bundle is on this device — the asset folder it came from.
    /// </summary>
    public sealed class ReviewItem
    {
        public InventoryItemDto Item { get; }

        public IReadOnlyList<WorkflowFlagDto> Flags { get; }

        /// <summary>The item's asset folder; null when none is known.</summary>
        public string AssetFolderPath { get; }

        /// <summary>The registry fields the reviewer starts from — the given ones, or the list's values.</summary>
        public ItemFields Fields { get; }

        public string Id => Item.id;

        public string Name => Item.name;

        public ReviewItem(
            InventoryItemDto              item,
            IReadOnlyList<WorkflowFlagDto> flags,
            string                        assetFolderPath = null,
            ItemFields?                   fields          = null)
        {
            Item            = item;
            Flags           = flags ?? System.Array.Empty<WorkflowFlagDto>();
            AssetFolderPath = string.IsNullOrWhiteSpace(assetFolderPath) ? null : assetFolderPath;
            Fields          = fields ?? ItemFields.Of(item);
        }

        public bool HasFlag(int flagId) => Flags.Any(flag => flag != null && flag.id == flagId);

        /// <summary>True when the item lists any bundle.</summary>
        public bool HasBundle => Item?.assetbundles != null && Item.assetbundles.Any(bundle => bundle != null);

        /// <summary>True when a bundle can be resolved, so Show can actually run.</summary>
        public bool CanShow => InventoryItems.BundleOf(Item) != null;

        /// <summary>True when the CLR stamp is among the recorded flags.</summary>
        public bool IsCleared => Flags.Any(flag => flag != null && string.Equals(flag.code?.Trim(), AssetAudit.AuditFlags.ClearedCode, System.StringComparison.OrdinalIgnoreCase));
    }
}
