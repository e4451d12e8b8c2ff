using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    /// <summary>Распарсенный hotkey (playScene.hotkeys).</summary>
    public sealed class PlayHotkey
    {
        public string Name { get; init; }
        public string IconUrl { get; init; }
        public string ScopeLabel { get; init; }
    }

    /// <summary>
    /// Snapshot состояния Play view (AR execution режим).
    /// </summary>
    public sealed class PlayViewState
    {
        // --- Category + items ---
        /// <summary>Active slot aspect для TabScenes; null = State 1 category-picker.</summary>
        public VelvoVo.ZenneLor.Contracts.Slots.SlotAspect? SelectedCategory { get; init; }

        // --- Outfit list (Play не имеет outfit creation — read-only) ---
        public IReadOnlyList<EquippableGroupDto> Outfits { get; init; } = System.Array.Empty<EquippableGroupDto>();
        public string SearchQuery { get; init; } = string.Empty;

        // --- Scene selection ---
        /// <summary>Выбранный user'ом scene name.</summary>
        public string? SelectedSceneName { get; init; }

        // --- Outfit selection (для Slider subtitle) ---
        /// <summary>Выбранный outfit (для Slider subtitle).</summary>
        public EquippableGroupDto? SelectedOutfit { get; init; }
        public string? SelectedOutfitId { get; init; }

        // --- Hotbars ---
        /// <summary>
        /// Hotbars, каждая со своим списком hotkeys.
        /// Пустой — placeholder для test/loading state.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<PlayHotkey>> Hotbars { get; init; } = System.Array.Empty<IReadOnlyList<PlayHotkey>>();

        /// <summary>Какой hotbar показываем сейчас.</summary>
        public int ShownHotbar { get; init; }

        // --- Equipped items ---
        public IReadOnlyList<EverythingEquippedEntry> EquippedItems { get; init; } = System.Array.Empty<EverythingEquippedEntry>();

        /// <summary>Count of equipped items.</summary>
        public int EquippedItemCount { get; init; }

        // --- PostFX ---
        public IReadOnlyCollection<PeEffect> ActivePostEffects { get; init; } = System.Array.Empty<PeEffect>();
    }
}
