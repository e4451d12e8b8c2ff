using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// What an item's place on the registry has been set to, as it's being
    /// edited: the registry's copy when it was shown, and everything since.
    /// The owning flow keeps two — what's on screen, and the saved copy
    /// everything's put back to and an edit's saved against.
    /// </summary>
    public sealed class RegistryItemDraft
    {
        public string Name { get; internal set; }
        public string Description { get; internal set; }

        /// <summary>
        /// A new icon to upload with the edit, or null while the icon stays
        /// as it is.
        /// </summary>
        public byte[] NewIcon { get; internal set; }
        public string NewIconType { get; internal set; }

        /// <summary>
        /// Where the bytes came from, when the screen knows — a path on disk
        /// rather than bytes in memory.
        /// </summary>
        public string NewIconSource { get; internal set; }

        public IReadOnlyList<string> SlotIds { get; internal set; } = Array.Empty<string>();
        public IReadOnlyList<int> CategoryIds { get; internal set; } = Array.Empty<int>();
        public IReadOnlyList<int> FlagIds { get; internal set; } = Array.Empty<int>();

        /// <summary>
        /// The record's license id, or null when it has none.
        /// </summary>
        public string LicenseId { get; internal set; }

        /// <summary>
        /// The record's attribution text, empty when it has none.
        /// </summary>
        public string AttributionText { get; internal set; }

        /// <summary>
        /// What the record had in it, before the screen started showing it
        /// back as a draft — a record with none of these given reads back as
        /// the same nothing rather than as a difference to be sent.
        /// </summary>
        public static RegistryItemDraft Of(RegistryItemDto record) => new()
        {
            Name          = record?.name ?? string.Empty,
            Description   = record?.description ?? string.Empty,
            LicenseId     = string.IsNullOrEmpty(record?.license?.id) ? null : record.license.id,
            AttributionText = record?.attribution_text ?? string.Empty,
            SlotIds       = (record?.slots ?? Array.Empty<InventoryItemSlotDto>())
                .Where(slot => slot?.slot_id != null).Select(slot => slot.slot_id).Distinct().ToList(),
            CategoryIds   = (record?.categories ?? Array.Empty<InventoryCategoryDto>())
                .Where(category => category != null).Select(category => category.id).Distinct().ToList(),
            FlagIds       = (record?.workflow_flags ?? Array.Empty<WorkflowFlagDto>())
                .Where(flag => flag != null).Select(flag => flag.id).Distinct().ToList()
        };

        internal RegistryItemDraft Copy() => (RegistryItemDraft)MemberwiseClone();

        internal bool NameChanged(RegistryItemDraft saved) => Name != saved.Name;
        internal bool DescriptionChanged(RegistryItemDraft saved) => Description != saved.Description;
        internal bool LicenseChanged(RegistryItemDraft saved) => LicenseId != saved.LicenseId;
        internal bool AttributionChanged(RegistryItemDraft saved) => AttributionText != saved.AttributionText;
        internal bool SlotsChanged(RegistryItemDraft saved) => SameSet(SlotIds, saved.SlotIds) == false;
        internal bool CategoriesChanged(RegistryItemDraft saved) => SameSet(CategoryIds, saved.CategoryIds) == false;
        internal bool FlagsChanged(RegistryItemDraft saved) => SameSet(FlagIds, saved.FlagIds) == false;

        /// <summary>
        /// Whether anything's been changed against the saved copy, a new icon
        /// included.
        /// </summary>
        public bool DiffersFrom(RegistryItemDraft saved) =>
            NewIcon != null || NameChanged(saved) || DescriptionChanged(saved) || LicenseChanged(saved) || AttributionChanged(saved) || SlotsChanged(saved) || CategoriesChanged(saved) || FlagsChanged(saved);

        private static bool SameSet<T>(IReadOnlyList<T> first, IReadOnlyList<T> second)
        {
            var firstSet = new System.Collections.Generic.HashSet<T>(first ?? Array.Empty<T>());
            var others = second ?? Array.Empty<T>();

            return firstSet.SetEquals(others);
        }
    }
}
