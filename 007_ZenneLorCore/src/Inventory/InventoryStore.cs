using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    public sealed class InventoryStore
    {
        public IReadOnlyList<InventoryItemDto> Items { get; private set; } = Array.Empty<InventoryItemDto>();

        // False until a server fetch has answered once. Lets the inventory
        // panel tell "still loading" apart from "loaded, and there genuinely
        // is nothing published".
        public bool IsLoaded { get; private set; }

        public event Action Changed;

        internal void SetItems(IReadOnlyList<InventoryItemDto> items)
        {
            Items = items ?? Array.Empty<InventoryItemDto>();
            IsLoaded = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Patches the `is_published` flag on a single item in the cached
        /// list. Used after a successful admin visibility toggle so the UI
        /// reflects state-of-server without waiting for the next registry
        /// reseed. Fires <see cref="Changed"/> on success; no-op if the
        /// item id isn't in the list.
        /// </summary>
        internal void UpdateItemFlags(string itemId, bool isPublished)
        {
            if (string.IsNullOrEmpty(itemId)) return;

            var current = Items;
            var next = new InventoryItemDto[current.Count];
            var touched = false;
            for (var i = 0; i < current.Count; i++)
            {
                var it = current[i];
                if (it != null && it.id == itemId)
                {
                    next[i] = new InventoryItemDto
                    {
                        id = it.id,
                        name = it.name,
                        description = it.description,
                        icon_url = it.icon_url,
                        is_free = it.is_free,
                        is_published = isPublished,
                        slots = it.slots,
                        assetbundles = it.assetbundles,
                    };
                    touched = true;
                }
                else
                {
                    next[i] = it;
                }
            }

            if (!touched) return;
            Items = next;
            Changed?.Invoke();
        }

        /// <summary>
        /// Patches the `name` / `description` on a single item in the cached
        /// list. Used after a successful admin metadata save. The collection is
        /// rebuilt exactly as <see cref="UpdateItemFlags"/> does, for the same
        /// reason: <see cref="InventoryItemDto"/> is mutable, so reusing the
        /// instance would change the object the cache file and the panel are
        /// still holding.
        /// </summary>
        internal void UpdateItemDetails(string itemId, string name, string description)
        {
            if (string.IsNullOrEmpty(itemId)) return;

            var current = Items;
            var next = new InventoryItemDto[current.Count];
            var touched = false;
            for (var i = 0; i < current.Count; i++)
            {
                var it = current[i];
                if (it != null && it.id == itemId)
                {
                    next[i] = new InventoryItemDto
                    {
                        id = it.id,
                        // A null argument leaves that field untouched.
                        name = name ?? it.name,
                        description = description ?? it.description,
                        icon_url = it.icon_url,
                        is_free = it.is_free,
                        is_published = it.is_published,
                        slots = it.slots,
                        assetbundles = it.assetbundles,
                    };
                    touched = true;
                }
                else
                {
                    next[i] = it;
                }
            }

            if (!touched) return;
            Items = next;
            Changed?.Invoke();
        }
    }
}
