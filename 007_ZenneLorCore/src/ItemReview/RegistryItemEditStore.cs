using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// Editing one registry item: its record as the registry has it, the
    /// draft being edited, and the choices it can be given (which
    /// slots and categories and licences the registry
    /// has). The UI only listens; <see cref="LoadRegistryItemEditUseCase"/>
    /// and <see cref="EditRegistryItemUseCase"/> write. Offline there's
    /// nothing to open - the pane says so; editing lives on the
    /// registry.
    /// </summary>
    public sealed class RegistryItemEditStore
    {
        public event System.Action Changed;

        /// <summary>Which registry item is open for editing (null: none).</summary>
        public string ItemId { get; private set; }

        /// <summary>The item's record as the registry has it (null: still
        /// loading, or it couldn't be had).</summary>
        public RegistryItemDto Record { get; private set; }

        /// <summary>Its icon, fetched from wherever the record has it
        /// (null: none, or it couldn't be had).</summary>
        public byte[] Icon { get; private set; }

        /// <summary>What would be saved: the record's own values at first, then
        /// whatever has been changed. Saving sends only what differs from the
        /// record.</summary>
        public RegistryItemDraft Draft { get; private set; }

        /// <summary>The choices the controls offer. Empty until they're had.</summary>
        public IReadOnlyList<RegistrySlotDto> Slots { get; private set; } = System.Array.Empty<RegistrySlotDto>();
        public IReadOnlyList<RegistryLicenseDto> Licenses { get; private set; } = System.Array.Empty<RegistryLicenseDto>();
        public IReadOnlyList<InventoryCategoryDto> Categories { get; private set; } = System.Array.Empty<InventoryCategoryDto>();

        /// <summary>True once <see cref="Slots"/>, <see cref="Licenses"/> and
        /// <see cref="Categories"/> have been read, so opening the next item
        /// doesn't wait on them again.</summary>
        public bool ChoicesLoaded { get; private set; }

        public bool IsLoading { get; private set; }
        public bool IsSaving { get; private set; }

        /// <summary>True while the icon is being made from the prefab's own
        /// working-copy thumbnail.</summary>
        public bool IsMakingIcon { get; private set; }

        /// <summary>The reason the last load or save didn't happen, or
        /// null (also null while a later attempt is going).</summary>
        public string Error { get; private set; }

        /// <summary>The last save's confirmation, or null (also null while a
        /// save is going).</summary>
        public string Message { get; private set; }

        /// <summary>True when the draft differs from the record - what
        /// decides whether Save is offered.</summary>
        public bool IsDirty => Draft != null && Record != null && Draft.DiffersFrom(RegistryItemDraft.Of(Record));

        internal void Loading(string itemId)
        {
            if (ItemId != itemId) { Record = null; Draft = null; Icon = null; Message = null; }
            ItemId = itemId; IsLoading = true; Error = null; Changed?.Invoke();
        }

        internal void ChoicesRead(IReadOnlyList<RegistrySlotDto> slots, IReadOnlyList<RegistryLicenseDto> licenses, IReadOnlyList<InventoryCategoryDto> categories)
        {
            Slots = slots ?? System.Array.Empty<RegistrySlotDto>();
            Licenses = licenses ?? System.Array.Empty<RegistryLicenseDto>();
            Categories = categories ?? System.Array.Empty<InventoryCategoryDto>();
            ChoicesLoaded = true;
        }

        internal void Loaded(RegistryItemDto record, byte[] icon)
        {
            Record = record; Icon = icon; Draft = RegistryItemDraft.Of(record);
            IsLoading = false; Error = null; Changed?.Invoke();
        }

        internal void LoadFailed(string error)
        {
            IsLoading = false; Error = error; Changed?.Invoke();
        }

        internal void Edited(RegistryItemDraft draft)
        {
            Draft = draft; Error = null; Message = null; Changed?.Invoke();
        }

        internal void MakingIcon(bool making) { IsMakingIcon = making; Changed?.Invoke(); }

        internal void EditFailed(string error)
        {
            IsMakingIcon = false; Error = error; Changed?.Invoke();
        }

        internal void Saving()
        {
            IsSaving = true; Error = null; Message = null; Changed?.Invoke();
        }

        internal void Saved(RegistryItemDto record, byte[] icon, string message)
        {
            Record = record; Icon = icon; Draft = RegistryItemDraft.Of(record);
            IsSaving = false; Message = message; Changed?.Invoke();
        }

        internal void SaveFailed(string error)
        {
            IsSaving = false; Error = error; Changed?.Invoke();
        }

        internal void Cleared()
        {
            ItemId = null; Record = null; Draft = null; Icon = null;
            IsLoading = false; Error = null; Message = null; Changed?.Invoke();
        }
    }
}
