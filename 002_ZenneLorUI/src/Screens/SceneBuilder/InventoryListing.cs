using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// Search. Filter. Sort. The listing logic for an item picker, kept pure so
    /// it can be tested on its own.
    /// </summary>
    public static class InventoryListing
    {
        /// <summary>
        /// The items to show for a query and a tag. The tag filter is a filter and
        /// nothing else: it keeps the items carrying that tag, and leaves the sort
        /// exactly as it found it.
        /// </summary>
        public static List<InventoryItemDto> Arrange(IEnumerable<InventoryItemDto> items, string query, int? tagId, bool descending)
        {
            var trimmed = query?.Trim() ?? string.Empty;

            var matched = items
                .Where(item => item != null && MatchesName(item, trimmed) && HasTag(item, tagId));

            // Invariant culture, case-insensitive: the same order on every machine,
            // whatever the case of the names.
            return (descending
                ? matched.OrderByDescending(NameOf, StringComparer.InvariantCultureIgnoreCase)
                : matched.OrderBy(NameOf, StringComparer.InvariantCultureIgnoreCase)).ToList();
        }

        /// <summary>
        /// Every tag the given items carry, each once, in name order.
        /// </summary>
        public static List<InventoryCategoryDto> TagsOf(IEnumerable<InventoryItemDto> items)
        {
            var byId = new Dictionary<int, InventoryCategoryDto>();
            foreach (var item in items)
            {
                foreach (var tag in item?.categories ?? Array.Empty<InventoryCategoryDto>())
                {
                    if (tag != null && !byId.ContainsKey(tag.id)) byId[tag.id] = tag;
                }
            }

            return byId.Values
                .OrderBy(tag => tag.name ?? string.Empty, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// What a player is entitled to put in a space: their own uploads and
        /// whatever is free and published, nothing else.
        /// </summary>
        public static bool PlayersGet(InventoryItemDto item)
        {
            return item != null && (item.is_local_upload || (item.is_free && item.is_published));
        }

        /// <summary>
        /// Whether any of the items carries a tag at all.
        /// </summary>
        public static bool AnyTagged(IEnumerable<InventoryItemDto> items)
        {
            return items.Any(item => item?.categories != null && item.categories.Length > 0);
        }

        private static bool MatchesName(InventoryItemDto item, string query)
        {
            return query.Length == 0
                || (item.name != null && item.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool HasTag(InventoryItemDto item, int? tagId)
        {
            return !tagId.HasValue
                || (item.categories != null && item.categories.Any(tag => tag != null && tag.id == tagId.Value));
        }

        private static string NameOf(InventoryItemDto item) => item.name ?? string.Empty;
    }
}
