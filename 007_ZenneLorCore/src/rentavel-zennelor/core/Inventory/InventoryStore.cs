/*
 * Holds the current list of inventory items and raises Changed whenever that list is replaced.
 * SetItems swaps in a whole new list and marks the store loaded. The two update methods never edit
 * an item in place. Instead they build a new array in which each matching entry is a fresh copy,
 * so anyone holding the old list keeps a consistent snapshot. Both updates return quietly, with no
 * event, when no entry matches.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// In-memory storage for Item Management data, exposed for panels that bind to it.
    /// </summary>
    public sealed class InventoryStore
    {
        /// <summary>
        /// Raised with no arguments after Items has been replaced, so subscribers re-read Items to
        /// learn the new state.
        /// </summary>
        public event Action Changed;

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Starts as an empty array rather than null, so callers can iterate before the first load.
        /// </summary>
        public IReadOnlyList<InventoryItemDto> Items { get; private set; } = Array.Empty<InventoryItemDto>();

        internal void SetItems(IReadOnlyList<InventoryItemDto> items)
        {
            // A null list is stored as empty, yet it still counts as loaded and still raises
            // Changed.
            Items = items ?? Array.Empty<InventoryItemDto>();
            IsLoaded = true;
            Changed?.Invoke();
        }

        internal void UpdateItemFlags(string itemId, bool isPublished)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            // The new array has the same length and keeps every position, so index i in the old
            // list is the same item at index i in the new one.
            var updated = new InventoryItemDto[Items.Count];
            bool changed = false;
            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                // Every entry with a matching id is replaced, not just the first, so duplicate ids
                // all get the new flag. Null entries are copied across as null.
                if (item != null && item.id == itemId)
                {
                    updated[i] = new InventoryItemDto
                    {
                        id = item.id,
                        name = item.name,
                        description = item.description,
                        icon_url = item.icon_url,
                        is_free = item.is_free,
                        is_published = isPublished,
                        slots = item.slots,
                        assetbundles = item.assetbundles,
                        categories = item.categories,
                    };
                    changed = true;
                }
                else
                {
                    updated[i] = item;
                }
            }
            // If nothing matched, Items keeps its old reference and Changed is not raised; an id
            // absent from the list is a silent no-op.
            if (!changed) return;
            Items = updated;
            Changed?.Invoke();
        }

        internal void UpdateItemDetails(string itemId, string name, string description)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            var updated = new InventoryItemDto[Items.Count];
            bool changed = false;
            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                if (item != null && item.id == itemId)
                {
                    updated[i] = new InventoryItemDto
                    {
                        id = item.id,
                        name = name ?? item.name,
                        description = description ?? item.description,
                        icon_url = item.icon_url,
                        is_free = item.is_free,
                        is_published = item.is_published,
                        slots = item.slots,
                        assetbundles = item.assetbundles,
                        categories = item.categories,
                    };
                    changed = true;
                }
                else
                {
                    updated[i] = item;
                }
            }
            if (!changed) return;
            Items = updated;
            Changed?.Invoke();
        }
    }
}
