using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Campaign;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    public sealed partial class PlayPresenter : IDisposable
    {
        private readonly PlayView _view;
        private readonly ScreenRouter _router;
        private readonly ILogger _logger;
        private readonly OutfitStore _outfitStore;
        private readonly LoadOutfitsUseCase _loadOutfits;
        private readonly LoadOutfitUseCase _loadOutfit;
        private readonly SelectDraftSceneUseCase _selectDraftScene;
        private readonly BuilderEntryIntent _builderEntry;
        private readonly UnequipItemUseCase _unequipItem;
        private readonly SaveSceneUseCase _saveScene;
        private readonly IThumbnailCapture _thumbnailCapture;
        private readonly IFileBrowser _fileBrowser;
        private readonly DraftStore _draftStore;
        private readonly SetDraftNameUseCase _setDraftName;
        private readonly DeleteOutfitUseCase _deleteOutfit;
        private readonly EquipmentStore _equipmentStore;
        private readonly LoadInventoryUseCase _loadInventory;
        private readonly ResetPostEffectsUseCase _resetPostEffects;
        private readonly StartNewCharacterUseCase _startNewCharacter;
        private readonly RenameOutfitUseCase _renameOutfit;
        private readonly ExportOutfitUseCase _exportOutfit;
        private readonly ImportOutfitFileUseCase _importOutfitFile;
        private readonly BackNavigator _backNavigator;
        private readonly PlayEntryIntent _playEntry;
        private readonly BuilderSelectionStore _builderSelectionStore;
        private readonly HotkeyStore _hotkeyStore;
        private readonly AssignHotkeyUseCase _assignHotkey;
        private readonly SelectHotbarUseCase _selectHotbar;
        private readonly InventoryStore _inventoryStore;
        private readonly UserContentStore _userContentStore;
        private readonly PostEffectsStore _postEffectsStore;
        private readonly CampaignStore _campaignStore;
        private readonly IImageLoader _imageLoader;

        private EquippableGroupDto _selectedOutfit;

        private readonly IFileDropSource _fileDrop;
        private UnityEngine.UIElements.IVisualElementScheduledItem _dropPoll;
        private ImportOutfitModal _loadModal;     // the open "select how to load" dialog, while one is open
        private bool _importing;

        // How often the idle screen asks the host whether a file was dropped — slow enough to be free, quick
        // enough that a drop feels instant. (Paused on Dispose.)
        private const long DropPollMilliseconds = 120L;
        private SlotAspect? _selectedCategory;
        private string _searchQuery = string.Empty;

        public PlayPresenter(
            PlayView view,
            ScreenRouter router,
            ILogger logger,
            OutfitStore outfitStore,
            LoadOutfitsUseCase loadOutfits,
            LoadOutfitUseCase loadOutfit,
            SelectDraftSceneUseCase selectDraftScene,
            BuilderEntryIntent builderEntry,
            UnequipItemUseCase unequipItem,
            SaveSceneUseCase saveScene,
            IThumbnailCapture thumbnailCapture,
            IFileBrowser fileBrowser,
            DraftStore draftStore,
            SetDraftNameUseCase setDraftName,
            DeleteOutfitUseCase deleteOutfit,
            EquipmentStore equipmentStore,
            LoadInventoryUseCase loadInventory,
            ResetPostEffectsUseCase resetPostEffects,
            StartNewCharacterUseCase startNewCharacter,
            RenameOutfitUseCase renameOutfit,
            ExportOutfitUseCase exportOutfit,
            ImportOutfitFileUseCase importOutfitFile,
            IFileDropSource fileDrop,
            BackNavigator backNavigator,
            PlayEntryIntent playEntry,
            BuilderSelectionStore builderSelectionStore,
            HotkeyStore hotkeyStore,
            AssignHotkeyUseCase assignHotkey,
            SelectHotbarUseCase selectHotbar,
            InventoryStore inventoryStore,
            UserContentStore userContentStore,
            PostEffectsStore postEffectsStore,
            CampaignStore campaignStore,
            IImageLoader imageLoader)
        {
            _view = view;
            _router = router;
            _logger = logger;
            _outfitStore = outfitStore;
            _loadOutfits = loadOutfits;
            _loadOutfit = loadOutfit;
            _selectDraftScene = selectDraftScene;
            _builderEntry = builderEntry;
            _unequipItem = unequipItem;
            _saveScene = saveScene;
            _thumbnailCapture = thumbnailCapture;
            _fileBrowser = fileBrowser;
            _draftStore = draftStore;
            _setDraftName = setDraftName;
            _deleteOutfit = deleteOutfit;
            _equipmentStore = equipmentStore;
            _loadInventory = loadInventory;
            _resetPostEffects = resetPostEffects;
            _startNewCharacter = startNewCharacter;
            _renameOutfit = renameOutfit;
            _exportOutfit = exportOutfit;
            _importOutfitFile = importOutfitFile;
            _fileDrop = fileDrop;
            _backNavigator = backNavigator;
            _playEntry = playEntry;
            _builderSelectionStore = builderSelectionStore;
            _hotkeyStore = hotkeyStore;
            _assignHotkey = assignHotkey;
            _selectHotbar = selectHotbar;
            _inventoryStore = inventoryStore;
            _userContentStore = userContentStore;
            _postEffectsStore = postEffectsStore;
            _campaignStore = campaignStore;
            _imageLoader = imageLoader;

            if (_playEntry.Consume() is { } target)
            {
                _selectedCategory = target.Category;
                _selectedOutfit = FindOutfitById(target.OutfitId);
            }
            _backNavigator.SetCaptor(() => new SelectionSnapshot { PlayTarget = new PlayEntryIntent.PlayTarget
            {
                Category = _selectedCategory,
                OutfitId = _selectedOutfit?.id,
            } });

            _view.SaveRequested += OnSaveRequested;
            _view.LoadFromFileRequested += OnLoadFromFileRequested;
            _view.BackRequested += OnBackRequested;
            _view.NewSceneRequested += OnNewSceneRequested;
            _view.ScreenshotRequested += OnScreenshotRequested;
            _view.PostFxRequested += OnPostFxRequested;
            _view.OutfitSelected += OnOutfitSelected;
            _view.OutfitDeleteRequested += OnOutfitDeleteRequested;
            _view.OutfitExportRequested += OnOutfitExportRequested;
            _view.RenameRequested += OnRenameRequested;
            _view.ClearAllRequested += OnClearAllRequested;
            _view.SaveCategorySelected += OnSaveCategorySelected;
            _view.SearchChanged += OnSearchChanged;
            _view.EverythingEquippedRequested += OnEverythingEquippedRequested;
            _view.HotkeyAssigned += OnHotkeyAssigned;
            _view.HotkeyPressed += OnHotkeyPressed;
            _view.HotkeyClearRequested += OnHotkeyClearRequested;
            _view.HotkeyCategoryChosen += OnHotkeyCategoryChosen;
            _view.HotbarStepRequested += OnHotbarStepRequested;
            _view.EquippedItemEditRequested += OnEquippedItemEditRequested;
            _view.EquippedItemRemoveRequested += OnEquippedItemRemoveRequested;
            _view.PostEffectRequested += OnPostEffectRequested;
            _outfitStore.Changed += RenderFromStore;
            _equipmentStore.Changed += RenderFromStore;
            _hotkeyStore.Changed += RenderFromStore;
            _inventoryStore.Changed += RenderFromStore;
            _userContentStore.Changed += RenderFromStore;
            _postEffectsStore.Changed += RenderFromStore;
            _campaignStore.Changed += RenderFromStore; // hotkey pickers mirror outfit categories per campaign
            StartWatchingFileDrops();
            RenderFromStore();
            // Eager — the quick-load strip needs the outfit list; the equipment lists are equipped-aware state
            // and load when a category grid opens (the builders own that lifecycle).
            _loadOutfits.ExecuteAsync();
            _loadInventory.ExecuteAsync(); // fills the items library so "Everything Equipped" can resolve item names
        }

        private void RenderFromStore()
        {
            _view.Render(new PlayViewState
            {
                Outfits = FilterOutfitsByCategory(),
                SelectedCategory = _selectedCategory,
                SearchQuery = _searchQuery,
                SelectedSceneName = _selectedOutfit?.name,
                SelectedOutfit = _selectedOutfit,
                SelectedOutfitId = _selectedOutfit?.id,
                EquippedItemCount = _equipmentStore.CountEquipped(SlotRegistry.SlotsFor(SlotAspect.Item)),
                Hotbars = ResolveHotbars(),
                ShownHotbar = _hotkeyStore.ShownHotbar,
                EquippedItems = BuildEquippedItems(),
                ActivePostEffects = PostEffectsBuilderPresenter.ActiveEffectsOf(_postEffectsStore),
            });
        }

        /// <summary>Everything Equipped list: every Item slot's equipped ids, ordered by slot then multi-slot
        /// index, each resolved to its InventoryItemDto (<c>player</c> first, then the shared <c>items</c>
        /// collection). Ids that resolve to nothing are skipped.</summary>
        private IReadOnlyList<EverythingEquippedEntry> BuildEquippedItems()
        {
            var list = new List<EverythingEquippedEntry>();
            foreach (var slot in SlotRegistry.SlotsFor(SlotAspect.Item))
            {
                var kebab = SlotRegistry.Kebab(slot);
                var ids = _equipmentStore.GetEquipped(kebab);
                for (int i = 0; i < ids.Count; i++)
                {
                    // The equipped id is a playerInventory _id, so resolve the owned copy first — that's
                    // where transforms + recolours live. Campaign items and older outfits still carry the
                    // catalog id, so fall back to the shared items collection.
                    var item = FindInventoryItem(ids[i]);
                    if (item == null) continue;
                    list.Add(new EverythingEquippedEntry { Item = item, Slot = slot, Subslot = i });
                }
            }
            return list;
        }

        /// <summary>Resolve an equipped item id against the player's owned copies first (<c>player</c>, where
        /// transforms and recolours live), then the shared catalog (<c>items</c>).</summary>
        private InventoryItemDto FindInventoryItem(string id)
            => id == null ? null
                : _userContentStore.Items.FirstOrDefault(i => i.id == id)
                  ?? _inventoryStore.Items.FirstOrDefault(i => i.id == id);

        private IReadOnlyList<IReadOnlyList<PlayHotkey>> ResolveHotbars()
            => Enumerable.Range(0, 8).Select(ResolveHotkeys).ToArray();

        private IReadOnlyList<PlayHotkey> ResolveHotkeys(int hotbar)
        {
            var hotkeys = new PlayHotkey[8];
            for (int i = 0; i < hotkeys.Length; i++)
            {
                var binding = _hotkeyStore.Binding(hotbar, i);
                if (HotkeySource(binding, out var name, out var iconUrl) == null) continue;
                hotkeys[i] = new PlayHotkey
                {
                    Name = name,
                    IconUrl = iconUrl,
                    // The pip: which category the binding applies to. Null = applies to the whole outfit.
                    ScopeLabel = binding.scope is { } scope ? PlayView.HotkeyCategoryLabel(scope) : null,
                };
            }
            return hotkeys;
        }

        /// <summary>The preset a hotkey binding resolves to, plus its current name and icon: an outfit from the
        /// Main Library, or any campaign's library item — dressing before every campaign's boss fight, without
        /// a save per campaign. Null preset = nothing bound or the source is gone (outfit deleted, campaign
        /// withdrawn).</summary>
        private EquippableGroupDto HotkeySource(HotkeyBindingDto binding, out string name, out string iconUrl)
        {
            name = null;
            iconUrl = null;
            if (binding == null) return null;

            if (binding.outfit_id != null)
            {
                var outfit = FindOutfitById(binding.outfit_id);
                name = outfit?.name;
                iconUrl = outfit?.url;
                return outfit;
            }

            var item = FindCampaignItem(binding.campaign_id, binding.campaign_item_id, binding.scope);
            var item_preset = CampaignPresetOf(item);
            if (item_preset == null) return null;
            name = item.name;
            iconUrl = item.icon_url;
            return item_preset;
        }

        /// <summary>The live campaign item a binding refers to, or null when it's gone. Searched in the
        /// campaign section that matches the bound category.</summary>
        private ICampaignItem FindCampaignItem(string campaignId, string itemId, SlotAspect? scope)
        {
            if (campaignId == null || itemId == null || scope is not { } aspect) return null;
            foreach (var campaign in _campaignStore.Campaigns ?? Array.Empty<CampaignSummaryDto>())
            {
                if (campaign.id != campaignId) continue;
                foreach (var item in CampaignItemsFor(campaign, aspect))
                    if (item.id == itemId) return item;
            }
            return null;
        }

        private static IEnumerable<ICampaignItem> CampaignItemsFor(CampaignSummaryDto campaign, SlotAspect scope)
        {
            IEnumerable<ICampaignItem> items = scope switch
            {
                SlotAspect.Character or SlotAspect.Pet or SlotAspect.Pose => campaign.characters,
                SlotAspect.Location or SlotAspect.Aura or SlotAspect.Prop => campaign.locations,
                SlotAspect.PostFx => campaign.post_fx,
                _ => null,
            };
            return items ?? Array.Empty<ICampaignItem>();
        }

        /// <summary>The gear preset a campaign item holds, whatever its DTO type.</summary>
        private static EquippableGroupDto CampaignPresetOf(ICampaignItem item) => item switch
        {
            CampaignCharacterDto c => c.preset,
            CampaignLocationDto l => l.preset,
            CampaignPostFxDto f => f.preset,
            _ => null,
        };

        private EquippableGroupDto FindOutfitById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var outfit in _outfitStore.Outfits)
                if (outfit.id == id) return outfit;
            return null;
        }

        /// <summary>Quick Load's category selector: with a category chosen, the grid lists the outfits whose
        /// OutfitContent.EffectiveCategory matches it, leaving out the reserved quick-load presets; with no
        /// category chosen it lists only the quick-load presets.</summary>
        private IReadOnlyList<EquippableGroupDto> FilterOutfitsByCategory()
        {
            var category = _selectedCategory;
            var list = new List<EquippableGroupDto>();
            foreach (var outfit in _outfitStore.Outfits)
            {
                var quick_load = OutfitContent.IsQuickLoad(outfit);
                bool matches = category.HasValue ? !quick_load && OutfitContent.EffectiveCategory(outfit) == category.Value : quick_load;
                if (matches) list.Add(outfit);
            }
            return list;
        }

        private void OnSaveCategorySelected(SlotAspect? category)
        {
            if (_selectedCategory == category) return; // re-clicking the active button keeps the filter
            _selectedCategory = category;
            RenderFromStore(); // the category header under the preview shows/hides via the panel itself
        }

        private void OnSearchChanged(string query)
        {
            _searchQuery = query ?? string.Empty;
            RenderFromStore();
        }

        private async void OnOutfitSelected(EquippableGroupDto outfit)
        {
            if (outfit == null) return;
            // A preset that replaces the whole scene becomes the new draft scene; one that swaps only some
            // slots updates the scene on screen. Checked BEFORE the gear is written, while the equipment
            // still shows the old state.
            var replaces_scene = OutfitContent.ReplacesWholeScene(outfit, _equipmentStore);
            _selectedOutfit = outfit;
            if (replaces_scene) _selectDraftScene.Execute(outfit.id, outfit.name);
            RenderFromStore();

            var result = await _loadOutfit.ExecuteAsync(outfit);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[Play] Load outfit failed: {result.Error}");
            }
        }

        private void OnOutfitDeleteRequested(EquippableGroupDto outfit)
        {
            if (outfit == null) return;
            var name = string.IsNullOrEmpty(outfit.name) ? "this scene" : outfit.name;
            var modal = new ConfirmModal($"Are you sure you want to delete \"{name}\"?", "Delete", "Cancel");
            modal.Confirmed += async () =>
            {
                modal.RemoveFromHierarchy();
                var result = await _deleteOutfit.ExecuteAsync(outfit.id);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning($"[Play] Delete outfit failed: {result.Error}");
                    return;
                }
                if (_selectedOutfit?.id == outfit.id)
                {
                    _selectedOutfit = null;
                    RenderFromStore();
                }
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private async void OnRenameRequested(EquippableGroupDto outfit, string newName)
        {
            if (outfit == null || string.IsNullOrWhiteSpace(newName)) return;
            var result = await _renameOutfit.ExecuteAsync(outfit, newName);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[Play] Rename failed: {result.Error}");
                return;
            }
            if (_selectedOutfit?.id == outfit.id) _selectedOutfit = result.Value;
            RenderFromStore();
        }

        private void OnClearAllRequested() => ClearCategory(_selectedCategory ?? default);

        /// <summary>
        /// Clear All on the selected category: unequips every item in the category's slots. The whole-scene
        /// category (and Post FX) also resets the post effects; the whole-scene category additionally drops
        /// the selection and resets the draft scene, so Save Scene creates a fresh scene instead of
        /// overwriting the one just loaded.
        /// </summary>
        private void ClearCategory(SlotAspect category)
        {
            var slots = SlotRegistry.SlotsFor(category);
            foreach (var slot in slots)
            {
                var kebab = SlotRegistry.Kebab(slot);
                var count = _equipmentStore.GetEquipped(kebab).Count;
                for (int i = count; i > 0; i--) _unequipItem.Execute(kebab, 0);
            }

            // The effect slots live in Post Effects presets — reset the live overlay alongside, so a clear
            // shows right away.
            if (category == default || category == SlotAspect.PostFx) _resetPostEffects.Execute();

            if (category == default) // everything cleared → it's a brand-new character
            {
                _selectedOutfit = null;
                _selectDraftScene.Execute(null, null);
            }
            RenderFromStore();
        }

        private void OnEverythingEquippedRequested()
        {
            // Open the builder that was last in use on its Everything Equipped view; the builder consumes
            // the request the moment it mounts.
            var screen = BuilderRouting.ScreenForAspect(_builderSelectionStore.LastAspect);
            _logger.Log($"[Play] Paper doll — routing to {screen}'s Everything Equipped.");
            _builderEntry.RequestEverythingEquipped();
            _router.Show(screen, true);
        }

        private static string HotkeyName(int hotbar, int index) => $"Hotbar {hotbar + 1} · Hotkey {index + 1}";

        /// <summary>Step the shown hotbar by <paramref name="step"/> (1 = next, -1 = previous), wrapping
        /// around at either end.</summary>
        private void OnHotbarStepRequested(int step)
        {
            int n = 8;
            _selectHotbar.Execute(((_hotkeyStore.ShownHotbar + step) % n + n) % n);
        }

        /// <summary>The paper-doll modal's pick — whatever was highlighted when OK landed — on whichever
        /// hotkey (hotbar + index) its "store [x] on" is set to.</summary>
        private void OnHotkeyAssigned(int hotbar, int index, EquippableGroupDto outfit)
        {
            if (outfit == null) return;
            _logger.Log($"[Play] '{outfit.name}' put on {HotkeyName(hotbar, index)}.");
            _assignHotkey.Execute(hotbar, index, new HotkeyBindingDto { outfit_id = outfit.id });
        }

        /// <summary>A hotkey pressed: load its bound preset — a full outfit loads like any outfit pick, and a
        /// narrowed binding only swaps its own category, keeping whatever else is equipped.</summary>
        private void OnHotkeyPressed(int hotbar, int index)
        {
            if (hotbar < 0 || hotbar >= 8 || index < 0 || index >= 8) return;
            var binding = _hotkeyStore.Binding(hotbar, index);
            var preset = HotkeySource(binding, out var name, out _);
            if (preset == null) return; // unbound, or the outfit was deleted
            _logger.Log($"[Play] {HotkeyName(hotbar, index)} — loading '{name}'.");
            // An outfit bound without a category, or narrowed to the category it was saved as, loads whole
            // (filtering would drop anything it stored alongside); everything else loads narrowed to its
            // category, if it has one.
            if (binding.outfit_id != null && (binding.scope == null || binding.scope == OutfitContentReader.SavedCategory(preset)))
                OnOutfitSelected(preset);
            else
                LoadNarrowed(binding.scope is { } s ? OutfitContentReader.ScopedTo(preset, s) : preset);
        }

        /// <summary>Apply a hotkey-narrowed preset — scene naming as if the user picked it from the list (the
        /// picker confirm path), but without switching what the grid shows.</summary>
        private async void LoadNarrowed(EquippableGroupDto preset)
        {
            if (OutfitContent.ReplacesWholeScene(preset, _equipmentStore)) _selectDraftScene.Execute(null, preset.name);
            _selectedOutfit = preset;
            RenderFromStore();

            var result = await _loadOutfit.ExecuteAsync(preset);
            if (!result.IsSuccess) _logger.LogWarning($"[Play] Hotkey load failed: {result.Error}");
        }

        /// <summary>The paper-doll modal's Clear on this hotkey: empties it.</summary>
        private void OnHotkeyClearRequested(int hotbar, int index)
        {
            _logger.Log($"[Play] {HotkeyName(hotbar, index)} cleared.");
            _assignHotkey.Execute(hotbar, index, null);
        }

        /// <summary>The "Category" pill: opens a library picker for this hotkey, shown as a sidebar overlay —
        /// tabs: Main Library's outfits with content at this category, and one group per campaign with its
        /// matching library items. Pick one → the binding scopes to that category and re-assigns; Cancel →
        /// nothing.</summary>
        private void OnHotkeyCategoryChosen(int hotbar, int index, SlotAspect scope)
        {
            var label = PlayView.HotkeyCategoryLabel(scope);
            var modal = new ImportLibraryModal(HotkeyName(hotbar, index), label, _imageLoader,
                "Nothing of this kind here yet.");
            modal.SetTabs(new[] { "Main Library", "Campaigns" });
            var picks = new Dictionary<string, HotkeyBindingDto>();
            Action refresh = () => // pick ids → bindings; rebuilt with the group so the two never drift
            {
                picks.Clear();
                modal.SetGroups(modal.SelectedTab == 0
                    ? HotkeyLibraryGroups(scope, picks)
                    : HotkeyCampaignGroups(scope, picks));
            };
            modal.TabSelected += _ => refresh();
            _outfitStore.Changed += refresh;
            _campaignStore.Changed += refresh;
            modal.RegisterCallback<UnityEngine.UIElements.DetachFromPanelEvent>(_ =>
            {
                _outfitStore.Changed -= refresh;
                _campaignStore.Changed -= refresh;
            });
            modal.Picked += card =>
            {
                modal.RemoveFromHierarchy();
                if (!picks.TryGetValue(card.Id, out var binding)) return;
                _logger.Log($"[Play] '{card.Title}' ({label}) put on {HotkeyName(hotbar, index)}.");
                _assignHotkey.Execute(hotbar, index, binding); // outfit_id + scope → narrowed from now on
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.ShowSidebarOverlay(modal);
            refresh();
        }

        /// <summary>One group per picker section of the category, each holding the outfits that carry content
        /// at the category and whose effective category is that section. Registers each pick with its hotkey
        /// scope so a card's id maps back to a full binding. Every section renders, even when empty.</summary>
        private IReadOnlyList<LibraryGroup> HotkeyLibraryGroups(SlotAspect scope, Dictionary<string, HotkeyBindingDto> picks)
        {
            var sections = PickerSectionsFor(scope);
            var cards = new Dictionary<SlotAspect, List<LibraryCard>>();
            foreach (var section in sections) cards[section] = new List<LibraryCard>();

            foreach (var outfit in _outfitStore.Outfits)
            {
                if (string.IsNullOrEmpty(outfit.id)
                    || !OutfitContentReader.HasContent(outfit, scope)
                    || !cards.TryGetValue(OutfitContent.EffectiveCategory(outfit), out var section_cards)) continue;
                picks[outfit.id] = new HotkeyBindingDto { outfit_id = outfit.id, scope = scope };
                section_cards.Add(new LibraryCard { Id = outfit.id, Title = outfit.name,
                    Subtitle = OutfitContent.ContentLabel(outfit), IconUrl = outfit.url });
            }
            return sections.Select(section => new LibraryGroup
                { Title = OutfitContent.SectionTitle(section), Cards = cards[section] }).ToList();
        }

        /// <summary>One collapsible group per campaign — its matching library items (campaign characters for
        /// Character/Pet/Pose, campaign locations for Location/Aura/Prop, campaign post effects for Post FX).
        /// Ids are campaign/item pairs so they can't collide with outfit ids.</summary>
        private IReadOnlyList<LibraryGroup> HotkeyCampaignGroups(SlotAspect scope, Dictionary<string, HotkeyBindingDto> picks)
        {
            var groups = new List<LibraryGroup>();
            foreach (var campaign in _campaignStore.Campaigns ?? Array.Empty<CampaignSummaryDto>())
            {
                var cards = new List<LibraryCard>();
                foreach (var item in CampaignItemsFor(campaign, scope))
                {
                    if (!OutfitContentReader.HasContent(CampaignPresetOf(item), scope)) continue;
                    var id = $"{campaign.id}/{item.id}";
                    picks[id] = new HotkeyBindingDto { campaign_id = campaign.id, campaign_item_id = item.id, scope = scope };
                    cards.Add(new LibraryCard { Id = id, Title = item.name, Subtitle = campaign.name, IconUrl = item.icon_url });
                }
                groups.Add(new LibraryGroup { Key = campaign.id, Title = campaign.name, Cards = cards,
                    Collapsible = true, EmptyText = "Nothing of this kind in this campaign." });
            }
            return groups;
        }

        /// <summary>The paper doll's Edit on an equipped item row: route into that item's builder and
        /// pre-select its row (BuilderEntryIntent.Request with the slot and subslot).</summary>
        private void OnEquippedItemEditRequested(EverythingEquippedEntry entry)
        {
            if (entry == null || SlotRegistry.BaseAspectOf(entry.Slot) is not { } aspect) return;
            _builderEntry.Request(aspect, entry.Slot, entry.Subslot);
            _router.Show(BuilderRouting.ScreenForAspect(aspect), true);
        }

        /// <summary>The X on an equipped item row: unequip just that entry (UnequipItemUseCase). Play's card
        /// reacts to EquipmentStore.Changed.</summary>
        private void OnEquippedItemRemoveRequested(EverythingEquippedEntry entry)
        {
            if (entry == null) return;
            _unequipItem.Execute(SlotRegistry.Kebab(entry.Slot), entry.Subslot);
        }

        /// <summary>The paper doll's "Edit Post Fx" — the same route OnPostFxRequested uses, but on the tapped
        /// effect.</summary>
        private void OnPostEffectRequested(PeEffect effect)
        {
            _builderEntry.RequestEffect(effect);
            _router.Show(ScreenId.PostEffectsBuilder, true);
        }

        /// <summary>Post Fx pill → the Post Effects Builder, on the selected outfit's first dialled-in effect
        /// (else the builder's own default).</summary>
        private void OnPostFxRequested()
        {
            if (FirstUsedPostEffect(_selectedOutfit) is { } hit) _builderEntry.RequestEffect(hit);
            _router.Show(ScreenId.PostEffectsBuilder, true);
        }

        /// <summary>The first effect the outfit actually has dialled on, checked per <c>postfx</c> entry in the
        /// order color → bloom → distortion → vignette; "on" = any non-zero intensity. Null = nothing on.</summary>
        private static PeEffect? FirstUsedPostEffect(EquippableGroupDto outfit)
        {
            if (outfit?.saved_auras == null
                || !outfit.saved_auras.TryGetValue("postfx", out var entries) || entries == null) return null;

            foreach (var entry in entries)
            {
                var s = entry?.settings;
                if (s == null) continue;
                if (s.color.Intensity > 0f) return PeEffect.Color;
                if (s.bloom.Intensity > 0f) return PeEffect.Bloom;
                if (s.distortion.Intensity > 0f) return PeEffect.Distortion;
                if (s.vignette.Intensity > 0f) return PeEffect.Vignette;
            }
            return null;
        }

        private void OnBackRequested()
        {
            _backNavigator.GoBack();
        }

        /// <summary>New Scene: only when there's something to lose, offering to Save first and then to
        /// Abandon.</summary>
        private void OnNewSceneRequested()
        {
            NewScenePrompt.Run(_view, _draftStore,
                OpenSaveModal, // Save, then start the new scene once that save actually lands
                ResetForNewScene);
        }

        /// <summary>Back to a brand-new character: fresh draft identity, nothing equipped, effects back to the
        /// default overlay, the selection gone.</summary>
        private void ResetForNewScene()
        {
            _selectedOutfit = null;
            _startNewCharacter.Execute();
            _resetPostEffects.Execute();
            RenderFromStore();
        }

        private void OnSaveRequested() => OpenSaveModal();

        /// <summary>The quick save — shared by Save Scene and New Scene's Save-first. <paramref name="onSaved"/>
        /// runs only once the save succeeds (a failed save keeps the modal open and the draft as it was).</summary>
        private void OpenSaveModal(Action onSaved = null)
        {
            // Prefill = the draft scene's name, else the selected save's.
            var modal = new SaveSceneModal(_draftStore.SceneName ?? _selectedOutfit?.name, "Quick Save");
            bool saving = false;

            async Task SaveAsync(string name, SlotAspect aspect, string overwriteId)
            {
                if (saving) return;
                saving = true;
                _setDraftName.Execute(name);

                // Overwriting an existing save = applying it over its own id. Otherwise only a Scene or Item
                // save targets the draft scene on screen; anything else creates a fresh save.
                bool on_screen = aspect is SlotAspect.Scene or SlotAspect.Item;
                string apply_to = overwriteId ?? (on_screen ? _draftStore.SceneId : null);
                var thumb = _thumbnailCapture?.CapturePng(512, 512, aspect);
                var result = await _saveScene.ExecuteAsync(name, thumb, apply_to, aspect, on_screen);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning($"[Play] Save failed: {result.Error}");
                    modal.ShowError(result.Error);
                    saving = false;
                    return;
                }
                modal.RemoveFromHierarchy();

                _logger.Log($"[Play] Saved '{name}' as {aspect} ({result.Value}).");
                await _loadOutfits.ExecuteAsync(); // refresh; the store fires → grid redraw
                _selectedOutfit = FindOutfitById(result.Value) ?? _selectedOutfit; // overwritten outfits keep their id
                RenderFromStore();
                onSaved?.Invoke();
            }

            // An existing save with the same title + category gets the shared overwrite prompt first.
            modal.Confirmed += (name, aspect) =>
            {
                if (saving) return;
                SaveOverwritePrompt.Run(_view, _outfitStore, name, aspect,
                    match => SaveAsync(name, aspect, match?.id), modal, null);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>Start polling the host for files dropped onto the window — only when the host supports
        /// file drops.</summary>
        private void StartWatchingFileDrops()
        {
            if (_fileDrop == null || !_fileDrop.IsSupported) return;
            _fileDrop.Clear(); // drop anything left over from before this screen opened
            _dropPoll = _view.schedule.Execute(PollFileDrops).Every(DropPollMilliseconds);
        }

        private void PollFileDrops()
        {
            if (!_fileDrop.TryDequeueDrop(out var drop) || drop == null) return;
            _fileDrop.Clear(); // whatever came, it's answered — no re-fire, no stray on a later trip

            // The import prompt is up → wherever the file was dropped, it's that prompt's file. Checked
            // FIRST: the prompt covers the load button.
            if (_loadModal != null) { ImportAsync(drop.path); return; }

            // Otherwise only a drop on the load button opens the loader; a drop anywhere else is ignored.
            if (!_view.IsLoadButtonAt(drop.x, drop.y)) return;

            _logger.Log($"[Play] Outfit file dropped on the load button: '{drop.path}'.");
            BeginImportOfDroppedFile(drop.path);
        }

        /// <summary>"Load Outfit From File…" — opens the prompt; the prompt's Browse starts the picker, and
        /// picking nothing or failing leaves the prompt open for another try or a Cancel.</summary>
        private void OnLoadFromFileRequested() => OpenLoadModal();

        private ImportOutfitModal OpenLoadModal()
        {
            var modal = new ImportOutfitModal(_fileDrop != null && _fileDrop.IsSupported);
            modal.Cancelled += CloseLoadModal;
            modal.BrowseRequested += () => BrowseAndImportAsync();
            _loadModal = modal;
            _view.Add(modal);
            return modal;
        }

        /// <summary>A drop answered the poll: open the prompt already busy and import the dropped file.</summary>
        private void BeginImportOfDroppedFile(string path)
        {
            OpenLoadModal().SetBusy(true);
            ImportAsync(path);
        }

        private void CloseLoadModal()
        {
            _loadModal?.RemoveFromHierarchy();
            _loadModal = null;
        }

        private async Task BrowseAndImportAsync()
        {
            if (_importing) return;

            var pickedPath = await _fileBrowser.OpenSingleFileAsync("Load Outfit From File", new[] { "zip" });
            if (string.IsNullOrEmpty(pickedPath)) // cancel is a quiet no-op, not an error
            {
                _logger.Log("[Play] Load cancelled at the file picker.");
                return;
            }
            await ImportAsync(pickedPath);
        }

        private async Task ImportAsync(string path)
        {
            if (_importing) return;
            _importing = true;
            _loadModal?.SetBusy(true);
            var archiveResult = await _importOutfitFile.ReadAsync(path);
            if (!archiveResult.IsSuccess) { FailImport(archiveResult.Error); return; }

            // The archive's manifest/outfit names its title, its outfit gives the category; an existing save
            // with the same title + category gets the shared overwrite prompt before anything lands in the
            // library. No match → add right away.
            var archive = archiveResult.Value;
            var name = archive.manifest?.name ?? archive.outfit?.name;
            var aspect = OutfitContentReader.SavedCategory(archive.outfit);
            SaveOverwritePrompt.Run(_view, _outfitStore, name, aspect,
                match =>
                {
                    if (match != null) _logger.Log($"[Play] Import of '{name}' will overwrite existing save '{match.id}'.");
                    CommitImportAsync(archive, match?.id, name);
                },
                _loadModal, CancelImport);
        }

        /// <summary>Add (or overwrite) then select it through the normal select-and-load path; the modal stays
        /// busy until the add resolves.</summary>
        private async Task CommitImportAsync(OutfitArchiveDto archive, string overwriteId, string name)
        {
            _loadModal?.SetBusy(true);
            var added = await _importOutfitFile.AddToLibraryAsync(archive, overwriteId);
            if (!added.IsSuccess) { FailImport(added.Error); return; }
            _importing = false;
            CloseLoadModal();
            _logger.Log($"[Play] Loaded '{name}' from file into the library; selecting it.");
            OnOutfitSelected(added.Value);
        }

        /// <summary>"No" on the overwrite prompt — back to the open prompt, nothing loaded.</summary>
        private void CancelImport()
        {
            _importing = false;
            _loadModal?.SetBusy(false);
            _logger.Log("[Play] Import abandoned at the overwrite prompt.");
        }

        private void FailImport(string error)
        {
            _importing = false;
            _loadModal?.SetBusy(false);
            _loadModal?.ShowError(error);
        }

        private async void OnOutfitExportRequested(EquippableGroupDto outfit)
        {
            if (outfit == null) return;

            var result = await _exportOutfit.ExecuteAsync(outfit);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[Play] Export outfit failed: {result.Error}");
                return;
            }

            var savedPath = await _fileBrowser.SaveFileAsync("Export Save", result.Value.suggestedFileName, "zip", result.Value.archive);
            if (string.IsNullOrEmpty(savedPath))
            {
                _logger.Log($"[Play] Export of '{outfit.name}' cancelled.");
                return;
            }
            _logger.Log($"[Play] Exported '{outfit.name}' to '{savedPath}'.");
        }

        /// <summary>Screenshot: captures the screen at 1920×1080 and offers it as a PNG download via the file
        /// browser. No capture available = a warning, nothing else.</summary>
        private async void OnScreenshotRequested()
        {
            var png = _thumbnailCapture?.CapturePng(1920, 1080, SlotAspect.Scene);
            if (png == null)
            {
                _logger.LogWarning("[Play] Screenshot failed: no capture available.");
                return;
            }

            var fileName = $"scene-screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            var savedPath = await _fileBrowser.SaveFileAsync("Save Screenshot", fileName, "png", png);
            if (string.IsNullOrEmpty(savedPath))
            {
                _logger.Log("[Play] Screenshot cancelled.");
                return;
            }
            _logger.Log($"[Play] Screenshot saved to '{savedPath}'.");
        }

        public void Dispose()
        {
            _view.SaveRequested -= OnSaveRequested;
            _view.LoadFromFileRequested -= OnLoadFromFileRequested;
            _view.BackRequested -= OnBackRequested;
            _view.NewSceneRequested -= OnNewSceneRequested;
            _view.ScreenshotRequested -= OnScreenshotRequested;
            _view.PostFxRequested -= OnPostFxRequested;
            _view.OutfitSelected -= OnOutfitSelected;
            _view.OutfitDeleteRequested -= OnOutfitDeleteRequested;
            _view.OutfitExportRequested -= OnOutfitExportRequested;
            _view.RenameRequested -= OnRenameRequested;
            _view.ClearAllRequested -= OnClearAllRequested;
            _view.SaveCategorySelected -= OnSaveCategorySelected;
            _view.SearchChanged -= OnSearchChanged;
            _view.EverythingEquippedRequested -= OnEverythingEquippedRequested;
            _view.HotkeyAssigned -= OnHotkeyAssigned;
            _view.HotkeyPressed -= OnHotkeyPressed;
            _view.HotkeyClearRequested -= OnHotkeyClearRequested;
            _view.HotkeyCategoryChosen -= OnHotkeyCategoryChosen;
            _view.HotbarStepRequested -= OnHotbarStepRequested;
            _view.EquippedItemEditRequested -= OnEquippedItemEditRequested;
            _view.EquippedItemRemoveRequested -= OnEquippedItemRemoveRequested;
            _view.PostEffectRequested -= OnPostEffectRequested;
            _outfitStore.Changed -= RenderFromStore;
            _equipmentStore.Changed -= RenderFromStore;
            _hotkeyStore.Changed -= RenderFromStore;
            _inventoryStore.Changed -= RenderFromStore;
            _userContentStore.Changed -= RenderFromStore;
            _postEffectsStore.Changed -= RenderFromStore;
            _campaignStore.Changed -= RenderFromStore;
            _dropPoll?.Pause();
            _dropPoll = null;
            _loadModal = null; // the panel is gone — the modal goes with it
        }
    }
}
