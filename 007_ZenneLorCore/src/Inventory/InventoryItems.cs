using System.Linq;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// Answers the questions the app asks about an item: which of its asset bundles to show,
    /// and which of the app's slots it goes on.
    /// </summary>
    public static class InventoryItems
    {
        // URP before Builtin, and a bundle the server no longer serves is not one to show.
        public static InventoryAssetBundleDto BundleOf(InventoryItemDto item)
        {
            var bundles = item?.assetbundles?.Where(bundle => bundle != null && bundle.active && !string.IsNullOrEmpty(bundle.id)).ToList();
            if (bundles == null || bundles.Count == 0)
            {
                return null;
            }

            return bundles.FirstOrDefault(bundle => bundle.is_urp) ?? bundles.FirstOrDefault(bundle => bundle.is_builtin);
        }

        public static string SlotKeyOf(InventoryItemDto item)
        {
            // The first of the item's slots that the app knows.
            foreach (InventoryItemSlotDto itemSlot in item?.slots ?? System.Array.Empty<InventoryItemSlotDto>())
            {
                Slot? slot = SlotRegistry.FromDbId(itemSlot?.slot_id);
                if (slot != null)
                {
                    return SlotRegistry.Kebab(slot.Value);
                }
            }

            return null;
        }
    }
}
