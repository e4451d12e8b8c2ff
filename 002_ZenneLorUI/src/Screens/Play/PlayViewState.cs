using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    /// <summary>
    /// All properties are init-only, so a state is filled in one object initializer and any change
    /// means building a new instance. Collection properties start as empty arrays, so they are null
    /// only if an initializer sets them to null.
    /// </summary>
    public sealed class PlayViewState
    {
        /// <summary>
        /// Nullable, so null can stand for no category being chosen.
        /// </summary>
        public SlotAspect? SelectedCategory { get; init; }
        public bool ShowAllSaves { get; init; }
        /// <summary>
        /// Starts as null, unlike SearchQuery, which defaults to an empty string.
        /// </summary>
        public string SelectedSceneName { get; init; }
        public EquippableGroupDto SelectedOutfit { get; init; }
        public string SelectedOutfitId { get; init; }
        public int ShownHotbar { get; init; }
        public IReadOnlyList<EquippableGroupDto> Outfits { get; init; } = Array.Empty<EquippableGroupDto>();
        public IReadOnlyList<PlayOutfitSection> OutfitSections { get; init; } = Array.Empty<PlayOutfitSection>();
        public string SearchQuery { get; init; } = string.Empty;
        /// <summary>
        /// Each inner list holds one hotbar's hotkeys.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<PlayHotkey>> Hotbars { get; init; } = Array.Empty<IReadOnlyList<PlayHotkey>>();
        public IReadOnlyList<EverythingEquippedEntry> EquippedItems { get; init; } = Array.Empty<EverythingEquippedEntry>();
        /// <summary>
        /// Typed as a collection rather than a list, so callers get no index access.
        /// </summary>
        public IReadOnlyCollection<PeEffect> ActivePostEffects { get; init; } = Array.Empty<PeEffect>();
    }

    public sealed class PlayOutfitSection
    {
        public string Title { get; init; }
        public IReadOnlyList<EquippableGroupDto> Outfits { get; init; } = Array.Empty<EquippableGroupDto>();
    }

    public sealed class PlayHotkey
    {
        public string Name { get; init; }
        public string IconUrl { get; init; }
        public string ScopeLabel { get; init; }
    }
}
