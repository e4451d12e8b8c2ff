using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Components;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// One row of the Settings »Hair occluders« part manager — a hair part and whether it counts
    /// as part of the occluder.
    /// </summary>
    public sealed class SbHairPartState
    {
        public string Id { get; init; }
        public string Name { get; init; }
        public bool IsIncluded { get; init; }
    }

    /// <summary>
    /// The hair-occluder cluster shown by the Settings tab. Toggle, sliders and region preview
    /// stay disabled when <see cref="CanToggle"/> / <see cref="CanChange"/> is false, with
    /// <see cref="Status"/> explaining why. <see cref="Parts"/> lists every hair part of
    /// the avatar for the part manager.
    /// </summary>
    public sealed class SbHairOccluderState
    {
        public bool IsOn { get; init; }
        public float Edge { get; init; }
        public float Radius { get; init; }
        public float Tilt { get; init; }
        public float Head { get; init; }
        public float Lift { get; init; }
        public float Height { get; init; }
        public bool ShowRegion { get; init; }
        public bool CanToggle { get; init; }
        public bool CanChange { get; init; }
        public string Status { get; init; }
        public IReadOnlyList<SbHairPartState> Parts { get; init; } = System.Array.Empty<SbHairPartState>();
    }

    /// <summary>
    /// One equipped item on the character, as the front list the user sees: the catalogue item,
    /// its slot, and the subslot it occupies (0 = no pinned anchor).
    /// </summary>
    public sealed class EverythingEquippedEntry
    {
        public InventoryItemDto Item { get; init; }
        public Slot Slot { get; init; }
        public int Subslot { get; init; }
    }

    /// <summary>
    /// Display data for the Scene Builder screen.
    /// Owns no GameObjects; the controller assembles it from the active character, slot/aspect
    /// selection, fetched catalogue, and edit mode, then pushes it to the view.
    /// </summary>
    public sealed class SceneBuilderViewState
    {
        public string CharacterName { get; init; } = "Unsaved Scene";
        public Slot ActiveSlot { get; init; }
        public string AspectLabel { get; init; } = string.Empty;
        public string SlotLabel { get; init; } = string.Empty;
        public SlotAspect ActiveAspect { get; init; } = SlotAspect.Person;
        public bool SortDescending { get; init; }
        public bool TagsAvailable { get; init; }
        public InventoryCategoryDto SelectedTag { get; init; }
        public bool ShowOtherSlots { get; init; }
        public int SelectedSubslot { get; init; }
        public bool CanMoveShoulders { get; init; }
        public bool CanHideHair { get; init; }
        public SbHairOccluderState HairOccluder { get; init; }
        public bool IsAdmin { get; init; }
        public bool ShowTransformToggle { get; init; }
        public SbTransformMode TransformMode { get; init; } = SbTransformMode.Position;
        public IReadOnlyList<InventoryItemDto> Items { get; init; } = System.Array.Empty<InventoryItemDto>();
        public IReadOnlyList<InventoryItemDto> OtherSlotItems { get; init; } = System.Array.Empty<InventoryItemDto>();
        public string SearchQuery { get; init; } = string.Empty;
        public IReadOnlyList<InventoryCategoryDto> Tags { get; init; } = System.Array.Empty<InventoryCategoryDto>();
        public IReadOnlyList<InventoryItemDto> EquippedItems { get; init; } = System.Array.Empty<InventoryItemDto>();
        public bool CanEquipMore { get; init; } = true;
        public TransformDelta SelectedTransform { get; init; } = TransformDelta.Identity;
        /// <summary>Editable surfaces of the selected item, with their current values.</summary>
        public IReadOnlyList<ColorableDescriptor> Colorables { get; init; } = System.Array.Empty<ColorableDescriptor>();
        public IReadOnlyList<Rgba> ColorableValues { get; init; } = System.Array.Empty<Rgba>();
        /// <summary>Display names for <see cref="Colorables"/>; index-aligned. Empty falls back to indices.</summary>
        public IReadOnlyList<string> ColorableNames { get; init; } = System.Array.Empty<string>();
        /// <summary>Which colorable's picker is open, or -1.</summary>
        public int SelectedColorable { get; init; } = -1;
        /// <summary>Every equipped item with its slot and subslot — the Settings »Everything Equipped« list.</summary>
        public IReadOnlyList<EverythingEquippedEntry> AllEquippedItems { get; init; } = System.Array.Empty<EverythingEquippedEntry>();
        /// <summary>Show the Everything-Equipped toggle button.</summary>
        public bool ShowEverythingEquipped { get; init; }
        /// <summary>Equipped-item counts for the feature bar — category, favourites, presets.</summary>
        public FeatureBarCounts FeatureCounts { get; init; } = FeatureBarCounts.None;
        /// <summary>Equipped item count per slot: the category bar's numbers.</summary>
        public IReadOnlyDictionary<Slot, int> CategoryEquippedCounts { get; init; } = new Dictionary<Slot, int>();
    }
}
