using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// The registry fields a reviewer can change for one item, indexed by <see cref="RegistryItemField"/>.
    /// </summary>
    public readonly struct ItemFields
    {
        public bool IsPublished { get; }

        public bool IsActive { get; }

        public bool IsFree { get; }

        public ItemFields(bool isPublished, bool isActive, bool isFree)
        {
            IsPublished = isPublished;
            IsActive    = isActive;
            IsFree      = isFree;
        }

        public bool this[RegistryItemField field]
        {
            get
            {
                switch (field)
                {
                    case RegistryItemField.Published:   return IsPublished;
                    case RegistryItemField.Active:      return IsActive;
                    default:                            return IsFree;
                }
            }
        }

        public ItemFields With(RegistryItemField field, bool value) => new ItemFields(
            field == RegistryItemField.Published ? value : IsPublished,
            field == RegistryItemField.Active    ? value : IsActive,
            field == RegistryItemField.Free      ? value : IsFree);

        /// <summary>
        /// The fields as the list carries them: publish and free from the item, and active always true.
        /// </summary>
        public static ItemFields Of(InventoryItemDto item) => new ItemFields(
            isPublished: item?.is_published ?? false,
            isActive:    true,
            isFree:      item?.is_free       ?? false);

        /// <summary>
        /// The fields an item's registry row holds, with <paramref name="fallback"/> for a key the row
        /// doesn't answer — and for no row at all.
        /// </summary>
        public static ItemFields Of(RegistryItemDto record, ItemFields fallback)
        {
            if (record == null) return fallback;
            return new ItemFields(
                record.is_published ?? fallback.IsPublished,
                record.active       ?? fallback.IsActive,
                record.is_free      ?? fallback.IsFree);
        }
    }
}
