using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.Files
{
    /// <summary>
    /// Holds the signed-in account's own uploads, kept apart from
    /// <see cref="Inventory.InventoryStore"/>'s curated list.
    ///
    /// <para>
    /// Kept separate for two reasons rather than appended to that one:
    /// sharing it would mean every consumer re-filtering out entries that
    /// are none of its business, and more importantly a curated-list
    /// refresh would throw away anything the player had uploaded that
    /// second.
    /// </para>
    ///
    /// <para>
    /// The server is the source of truth for this list
    /// (via <see cref="Contracts.Files.IUserContentRepository"/>);
    /// nothing here is persisted.
    /// </para>
    /// </summary>
    public sealed class UserContentStore
    {
        public IReadOnlyList<InventoryItemDto> Items { get; private set; } = Array.Empty<InventoryItemDto>();

        // False until a server fetch has answered once. Lets the equipment panel
        // tell "still loading" apart from "this account has genuinely uploaded
        // nothing".
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// The account these entries belong to, or null when nothing is loaded.
        /// Lets a caller notice that the held list is for somebody else's account
        /// rather than blindly displaying it.
        /// </summary>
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
        /// Replaces the entry with the same id if one exists, otherwise appends.
        /// Used right after a successful upload so the panel can show it without
        /// waiting for the next server round trip.
        /// </summary>
        internal void Add(InventoryItemDto item)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return;

            var current = Items;
            var next = new List<InventoryItemDto>(current.Count + 1);
            var replaced = false;
            foreach (var it in current)
            {
                if (it != null && it.id == item.id)
                {
                    next.Add(item);
                    replaced = true;
                }
                else
                {
                    next.Add(it);
                }
            }
            if (!replaced) next.Add(item);

            Items = next;
            Changed?.Invoke();
        }

        /// <summary>
        /// Drops the entry for an id. No-op (and no event) if the item wasn't
        /// in the local list.
        /// </summary>
        internal void Remove(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return;

            var current = Items;
            var next = new List<InventoryItemDto>(current.Count);
            foreach (var it in current)
            {
                if (it != null && it.id == itemId) continue;
                next.Add(it);
            }

            if (next.Count == current.Count) return;

            Items = next;
            Changed?.Invoke();
        }
    }
}
