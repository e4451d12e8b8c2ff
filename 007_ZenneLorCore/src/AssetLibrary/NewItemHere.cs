using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// A folder under Items that a new item can go in.
    /// </summary>
    public sealed class NewItemFolder
    {
        /// <summary>What it's called now.</summary>
        public string Path { get; init; }

        public NewItemFolderState State { get; init; }
    }

    /// <summary>
    /// What making a new item came to.
    /// </summary>
    public sealed class NewItemMade
    {
        /// <summary>
        /// The catalogue id of what was made.
        /// </summary>
        public string ItemId { get; init; }

        /// <summary>
        /// What else was done, or null when nothing was left to say.
        /// </summary>
        public string Message { get; init; }

        /// <summary>False when some files still couldn't be added (the message lists them).</summary>
        public bool IsComplete { get; init; }
    }

    /// <summary>
    /// What the confirm step may work with, read off the form.
    /// </summary>
    public sealed class NewItemPlan
    {
        public string Name { get; init; }

        public IReadOnlyList<RegistrySlotDto> Slots { get; init; }

        public string SlotId { get; init; }

        public IReadOnlyList<RegistryLicenseDto> Licenses { get; init; }

        public string AttributionText { get; init; }

        public string LicenseId { get; init; }

        public bool IsModified { get; init; }

        public byte[] Thumbnail { get; init; }

        /// <summary>What its credits are taken from when the detail box doesn't hold them.</summary>
        public ReviewItem CreditsFrom { get; init; }
    }

    /// <summary>
    /// What the confirm step is asked.
    /// </summary>
    public sealed class NewItemRequest
    {
        public string Name { get; init; }

        /// <summary>What the item is described as.</summary>
        public string Description { get; init; }

        /// <summary>Whether it's published; on unless set otherwise.</summary>
        public bool IsPublished { get; init; } = true;

        public string SlotId { get; init; }

        /// <summary>
        /// The attribution text for its credits. See <see cref="NewItemPlan.AttributionText"/>.
        /// </summary>
        public string AttributionText { get; init; }

        public string LicenseId { get; init; }

        /// <summary>
        /// Whether the mesh and materials were changed.
        /// </summary>
        public bool IsModified { get; init; }
    }
}
