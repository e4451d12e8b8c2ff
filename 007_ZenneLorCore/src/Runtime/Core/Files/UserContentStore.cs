using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.Files
{
    public sealed class UserContentStore
    {
        public IReadOnlyList<InventoryItemDto> Items { get; private set; } = Array.Empty<InventoryItemDto>();
        public bool IsLoaded { get; private set; }

        /// <summary>The account these items were loaded for; null when nobody is signed in.</summary>
        public string Account { get; private set; }

        public event Action Changed;

        internal void SetItems(string account, IReadOnlyList<InventoryItemDto> items)
        {
            Account = account;
            Items = items ?? Array.Empty<InventoryItemDto>();
            IsLoaded = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Put a just-published upload into the loaded set without another round-trip, replacing a row
        /// with the same id. The account is left as-is: this is called between loads, so it is already
        /// whoever's it is.
        /// </summary>
        internal void Add(InventoryItemDto item)
        {
            if (item == null || string.IsNullOrEmpty(item.id))
            {
                return;
            }

            var next = new List<InventoryItemDto>(Items.Count + 1);
            var replaced = false;
            foreach (var existing in Items)
            {
                if (existing != null && existing.id == item.id)
                {
                    next.Add(item);
                    replaced = true;
                }
                else
                {
                    next.Add(existing);
                }
            }

            if (!replaced)
            {
                next.Add(item);
            }

            Items = next;
            Changed?.Invoke();
        }

        /// <summary>
        /// Drop one upload locally after the registry delete. The UUID is the identity — a second file
        /// with the same display name is a different row and is unaffected.
        /// </summary>
        internal void Remove(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return;
            }

            var next = new List<InventoryItemDto>(Items.Count);
            foreach (var existing in Items)
            {
                if (existing == null || existing.id != itemId)
                {
                    next.Add(existing);
                }
            }

            if (next.Count == Items.Count)
            {
                return;
            }

            Items = next;
            Changed?.Invoke();
        }
    }
}
