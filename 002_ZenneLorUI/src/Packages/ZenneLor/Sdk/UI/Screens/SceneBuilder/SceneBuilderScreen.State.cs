using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Components;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// One row in the ":: everything equipped ::" panel — an equipped item paired with the slot it
    /// occupies and the subslot index within that slot.
    /// </summary>
    public sealed class EverythingEquippedEntry
    {
        public InventoryItemDto? Item { get; init; }
        public Slot Slot { get; init; }
        public int Subslot { get; init; }
    }

    /// <summary>
    /// Everything the Scene Builder body needs in order to draw itself. A plain immutable
    /// snapshot, pushed down via Refresh(). No lifecycle logic here: it carries the exact state
    /// the body lays out.
    /// </summary>
    public sealed class SceneBuilderViewState
    {
        public string CharacterName { get; init; } = "Unsaved Scene";
        /// <summary>True when the signed-in account is an administrator. Drives the Admin mode
        /// tab's visibility.</summary>
        public bool IsAdmin { get; init; }
        public bool ShowTransformToggle { get; init; }
        public bool ShowEverythingEquipped { get; init; }

        /// <summary>The slot the inventory tabs currently filter to.</summary>
        public Slot ActiveSlot { get; init; }
        /// <summary>The subslot index within the active slot (0-based).</summary>
        public int SelectedSubslot { get; init; }
        /// <summary>Display label for the active category button.</summary>
        public string AspectLabel { get; init; } = string.Empty;
        /// <summary>Display label of the currently selected subslot.</summary>
        public string SlotLabel { get; init; } = string.Empty;
        /// <summary>Which aspect the active slot is currently displaying.</summary>
        public SlotAspect ActiveAspect { get; init; } = SlotAspect.Transform;
        public SbTransformMode TransformMode { get; init; } = SbTransformMode.Position;

        /// <summary>Browsable inventory for the current tab.</summary>
        public IReadOnlyList<InventoryItemDto?> Items { get; init; } = Array.Empty<InventoryItemDto?>();
        /// <summary>The per-tab search field value.</summary>
        public string SearchQuery { get; init; } = string.Empty;

        /// <summary>Items currently equipped onto the appearance, for selection-and-manipulation.</summary>
        public IReadOnlyList<InventoryItemDto?> EquippedItems { get; init; } = Array.Empty<InventoryItemDto?>();
        /// <summary>False once no further item can be equipped.</summary>
        public bool CanEquipMore { get; init; } = true;

        /// <summary>The selected equipped item's current TransformDelta. Identity when nothing is
        /// selected.</summary>
        public TransformDelta SelectedTransform { get; init; } = TransformDelta.Identity;
        /// <summary>The selected equipped item's colourable components, index-parallel with
        /// <see cref="ColorableValues"/>.</summary>
        public IReadOnlyList<ColorableDescriptor> Colorables { get; init; } = Array.Empty<ColorableDescriptor>();
        /// <summary>Current RGBA for each entry in <see cref="Colorables"/>.</summary>
        public IReadOnlyList<Rgba> ColorableValues { get; init; } = Array.Empty<Rgba>();
        /// <summary>Names of the colourable zones on the active item, parallel to
        /// <see cref="Colorables"/>.</summary>
        public IReadOnlyList<string> ColorableNames { get; init; } = Array.Empty<string>();
        public int SelectedColorable { get; init; } = -1;

        /// <summary>Every occupied subslot, flattened, with its slot pairing.</summary>
        public IReadOnlyList<EverythingEquippedEntry> AllEquippedItems { get; init; } = Array.Empty<EverythingEquippedEntry>();

        /// <summary>The Feature Bar's widget state. <see cref="FeatureBarCounts.None"/> is the
        /// default for anything that builds a snapshot without live counts.</summary>
        public FeatureBarCounts FeatureCounts { get; init; } = FeatureBarCounts.None;

        /// <summary>How many items are currently equipped on each slot — drives the category
        /// row's per-button count label. A slot missing from the map reads as 0.</summary>
        public IReadOnlyDictionary<Slot, int> CategoryEquippedCounts { get; init; } = new Dictionary<Slot, int>();
    }
}
