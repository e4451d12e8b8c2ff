/*
 * Runs the Play screen: it turns the outfit, equipment, hotkey, inventory, user-content,
 * post-effects and campaign stores into one PlayViewState, and turns the view's events into
 * use-case calls and routes to the builder screens. Every store change and most handlers end in
 * RenderFromStore, which rebuilds the whole state from the current store contents and a few fields
 * on this class (selected save, category, All-Saves mode). Saving, creating, importing and hotkey
 * picking each open a modal. A local or field flag in each of these stops a second submit while an
 * await is still running. The constructor subscribes to everything, starts the file-drop poll and
 * fires the initial loads, and Dispose undoes each subscription and stops the poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens;
using VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;
using VelvoVo.ZenneLor.UI.Screens.Campaign;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Play
{
    public sealed partial class PlayPresenter : IDisposable
    {
        /// <summary>
        /// The fixed order used for two things: the All-Saves sections, listed in this order, and
        /// the hotkey picker's sections, which walk it in reverse. A category left out of this
        /// array gets no section in either place, even when saves exist for it.
        /// </summary>
        private static readonly SlotAspect[] AllSavesSections = new[]
        {
            SlotAspect.All,
            SlotAspect.Scene,
            SlotAspect.Character,
            SlotAspect.Person,
            SlotAspect.Equipment,
            SlotAspect.Set,
            SlotAspect.Location,
            SlotAspect.Environment,
            SlotAspect.PostFX,
        };
        /// <summary>
        /// Receives every render and raises every user event handled below. Each event subscribed
        /// in the constructor is unsubscribed in Dispose.
        /// </summary>
        private readonly PlayView _view;
        private readonly LanguageStore _languageStore;
        private readonly ScreenRouter _router;
        private readonly ILogger _logger;
        private readonly OutfitStore _outfitStore;
        private readonly LoadOutfitsUseCase _loadOutfits;
        private readonly LoadOutfitUseCase _loadOutfit;
        private readonly SelectDraftSceneUseCase _selectDraftScene;
        /// <summary>
        /// Set just before routing to a builder screen, carrying the aspect, slot, subslot, add
        /// mode or effect that screen should open on.
        /// </summary>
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
        /// <summary>
        /// Read once, in the constructor, to restore where a Builder-to-Play shortcut or a back
        /// navigation asked Play to land.
        /// </summary>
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
        /// <summary>
        /// The highlighted save. After a narrowed hotkey load it holds the preset built by
        /// LoadNarrowed rather than an object taken from the outfit store.
        /// </summary>
        private EquippableGroupDto _selectedOutfit;
        private readonly IFileDropSource _fileDrop;
        /// <summary>
        /// The repeating drop poll. It stays null when drops are not supported, and it is paused in
        /// Dispose.
        /// </summary>
        private IVisualElementScheduledItem _dropPoll;
        /// <summary>
        /// The open Load File modal, or null. While it is set, PollFileDrops sends every drop
        /// straight into an import.
        /// </summary>
        private ImportOutfitModal _loadModal;
        /// <summary>
        /// Stops a second import from starting while one is still reading or committing. It is
        /// cleared on commit, on failure, or when the overwrite prompt is cancelled.
        /// </summary>
        private bool _importing;
        /// <summary>
        /// Interval passed to the view scheduler's Every for PollFileDrops.
        /// </summary>
        private const long DropPollMilliseconds = 120;
        /// <summary>
        /// Null means no category is picked, which shows the FaeScape saves.
        /// </summary>
        private SlotAspect? _selectedCategory;
        /// <summary>
        /// When true, the view gets per-category sections in place of the flat filtered list.
        /// </summary>
        private bool _showAllSaves;
        /// <summary>
        /// Kept and passed to the view as SearchQuery. The Outfits filtering below does not read
        /// it.
        /// </summary>
        private string _searchQuery = string.Empty;

        public PlayPresenter(
            PlayView view,
            LanguageStore languageStore,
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
            _languageStore = languageStore;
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

            // Builder → Play handoff: show the category and outfit the shortcut asked
            // for, once.
            var requestedTarget = _playEntry.Consume();
            // Applied before the first render, so the first frame already shows the requested
            // category and save. FindOutfitById looks only at what the outfit store holds at this
            // moment, so the selection stays null if that save is not loaded yet.
            if (requestedTarget.HasValue)
            {
                var target = requestedTarget.Value;
                _selectedCategory = target.Category;
                _showAllSaves = target.AllSaves;
                _selectedOutfit = FindOutfitById(target.OutfitId);
            }

            // The captor lambda reads the fields only when it is invoked, so the snapshot records
            // the category, mode and selection at the moment of leaving, not at construction.
            _backNavigator.SetCaptor(() => new SelectionSnapshot
            {
                PlayTarget = new PlayEntryIntent.PlayTarget
                {
                    Category = _selectedCategory,
                    AllSaves = _showAllSaves,
                    OutfitId = _selectedOutfit?.id,
                },
            });

            // Each handler added here has a matching removal in Dispose. Adding an event means
            // adding both, or the view keeps calling a disposed presenter.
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
            _view.NewOutfitRequested += OnNewOutfitRequested;
            _view.SaveCategorySelected += OnSaveCategorySelected;
            _view.SearchChanged += OnSearchChanged;
            _view.AllSavesSelected += OnAllSavesSelected;
            _view.HotkeyAssigned += OnHotkeyAssigned;
            _view.HotkeyPressed += OnHotkeyPressed;
            _view.HotkeyClearRequested += OnHotkeyClearRequested;
            _view.HotkeyCategoryChosen += OnHotkeyCategoryChosen;
            _view.HotbarStepRequested += OnHotbarStepRequested;
            _view.EquippedItemEditRequested += OnEquippedItemEditRequested;
            _view.EquippedItemRemoveRequested += OnEquippedItemRemoveRequested;
            _view.EquippedAddRequested += OnEquippedAddRequested;
            _view.PostEffectRequested += OnPostEffectRequested;
            // Every store shares the same full re-render, so a change in any of them redraws the
            // whole view, hotbars and equipped list included.
            _outfitStore.Changed += RenderFromStore;
            _equipmentStore.Changed += RenderFromStore;
            _hotkeyStore.Changed += RenderFromStore;
            _inventoryStore.Changed += RenderFromStore;
            _userContentStore.Changed += RenderFromStore;
            _postEffectsStore.Changed += RenderFromStore;
            _campaignStore.Changed += RenderFromStore;

            // Started before the loads so that queued drops are cleared before anything else runs.
            StartWatchingFileDrops();

            // Draws with whatever the stores already hold, then starts both loads without awaiting
            // them. Their results arrive later through the stores' Changed events, which call
            // RenderFromStore again.
            RenderFromStore();
            _ = _loadOutfits.ExecuteAsync();
            _ = _loadInventory.ExecuteAsync();
        }

        private void RenderFromStore()
        {
            // Outfits and OutfitSections are mutually exclusive: the one not used by the current
            // mode is an empty array, never null.
            _view.Render(new PlayViewState
            {
                Outfits = _showAllSaves ? Array.Empty<EquippableGroupDto>() : FilterOutfitsByCategory(),
                SelectedCategory = _selectedCategory,
                ShowAllSaves = _showAllSaves,
                OutfitSections = _showAllSaves ? BuildOutfitSections() : Array.Empty<PlayOutfitSection>(),
                SearchQuery = _searchQuery,
                SelectedSceneName = _selectedOutfit?.name,
                SelectedOutfit = _selectedOutfit,
                SelectedOutfitId = _selectedOutfit?.id,
                Hotbars = ResolveHotbars(),
                ShownHotbar = _hotkeyStore.ShownHotbar,
                EquippedItems = BuildEquippedItems(),
                ActivePostEffects = PostEffectsBuilderPresenter.ActiveEffectsOf(_postEffectsStore),
            });
        }

        // Everything currently equipped across the whole canvas, one row per piece,
        // resolved to its inventory item; ids no store knows are skipped.
        private IReadOnlyList<EverythingEquippedEntry> BuildEquippedItems()
        {
            var entries = new List<EverythingEquippedEntry>();
            // Walks the Scene aspect's slots, read through SlotRegistry.SlotsFor(SlotAspect.Scene)
            // and queried in the equipment store by each slot's kebab key.
            foreach (var slot in SlotRegistry.SlotsFor(SlotAspect.Scene))
            {
                var equipped = _equipmentStore.GetEquipped(SlotRegistry.Kebab(slot));
                // Subslot is the item's position in that slot's equipped list. The Edit and Remove
                // handlers pass it back unchanged, so it must match the list order as rendered.
                for (var subslot = 0; subslot < equipped.Count; subslot++)
                {
                    var item = FindInventoryItem(equipped[subslot]);
                    // An id that neither store resolves gives no row. The subslot numbering still
                    // counts it, so the remaining rows keep their real positions.
                    if (item != null)
                    {
                        entries.Add(new EverythingEquippedEntry
                        {
                            Item = item,
                            Slot = slot,
                            Subslot = subslot,
                        });
                    }
                }
            }
            return entries;
        }

        // The user's own content wins over the shared inventory.
        private InventoryItemDto FindInventoryItem(string id)
        {
            if (id == null)
            {
                return null;
            }

            // User content is searched first, so a user item shadows a shared inventory item with
            // the same id.
            foreach (var item in _userContentStore.Items)
            {
                if (item.id == id)
                {
                    return item;
                }
            }

            foreach (var item in _inventoryStore.Items)
            {
                if (item.id == id)
                {
                    return item;
                }
            }

            return null;
        }

        // Resolves every live hotbar to rows the view can draw: the equippable a
        // hotkey points at, and that equippable's name and icon. Narrowing bindings
        // come from the campaign library. Reads whatever the stores hold
        // right now, so events that change either store can re-render from the result.
        private IReadOnlyList<IReadOnlyList<PlayHotkey>> ResolveHotbars()
        {
            // One row list per hotbar, for indices 0 to HotbarCount minus 1, each built by
            // ResolveHotkeys.
            return Enumerable
                .Range(0, HotkeyStore.HotbarCount)
                .Select(ResolveHotkeys)
                .ToArray();
        }

        private IReadOnlyList<PlayHotkey> ResolveHotkeys(int hotbar)
        {
            // Always HotkeyStore.Count entries long. A slot with no binding, or with a binding
            // that no longer resolves, stays null, so the view gets fixed-length rows with gaps
            // where nothing is set.
            var hotkeys = new PlayHotkey[HotkeyStore.Count];
            for (var index = 0; index < hotkeys.Length; index++)
            {
                var binding = _hotkeyStore.Binding(hotbar, index);
                var source = HotkeySource(binding, out var name, out var iconUrl);
                if (source != null)
                {
                    // ScopeLabel is filled only for a binding that carries a scope, and it is the
                    // translated category label for that scope. Unscoped save bindings show no
                    // label.
                    hotkeys[index] = new PlayHotkey { Name = name, IconUrl = iconUrl,
                        ScopeLabel = binding.scope is { } bindingScope

                            ? _languageStore.Translate(PlayView.HotkeyCategoryLabel(bindingScope))
                            : null };
                }
            }
            return hotkeys;
        }

        /// <summary>
        /// Resolves a binding to the equippable it loads and reports that equippable's display name
        /// and icon through the out parameters. An outfit_id wins over any campaign ids. A deleted
        /// save gives null with a null name, which ResolveHotkeys treats as an empty slot.
        /// </summary>
        private EquippableGroupDto HotkeySource(HotkeyBindingDto binding, out string name, out string iconUrl)
        {
            name = null;
            iconUrl = null;
            if (binding == null)
            {
                return null;
            }

            if (binding.outfit_id != null)
            {
                var outfit = FindOutfitById(binding.outfit_id);
                name = outfit?.name;
                iconUrl = outfit?.url;
                return outfit;
            }

            // A narrowing binding: a scope of its campaign item's preset.
            var item = FindCampaignItem(binding.campaign_id, binding.campaign_item_id, binding.scope);
            // CampaignPresetOf accepts null, so a campaign item that is not found drops through to
            // the null check here.
            var preset = CampaignPresetOf(item);
            if (preset == null)
            {
                return null;
            }

            name = item.name;
            iconUrl = item.icon_url;
            return preset;
        }

        private ICampaignItem FindCampaignItem(string campaignId, string itemId, SlotAspect? scope)
        {
            // A campaign binding needs all three values. The scope decides which of the campaign's
            // lists is searched.
            if (campaignId == null || itemId == null || scope == null)
            {
                return null;
            }

            // A null campaign list is treated as empty. If several campaigns share an id, they are
            // checked in order until the item is found.
            foreach (var campaign in _campaignStore.Campaigns ?? Array.Empty<CampaignSummaryDto>())
            {
                if (campaign.id != campaignId)
                {
                    continue;
                }

                // Only the list chosen by the scope is searched, so an item id that exists under
                // the same campaign in another list is not found.
                foreach (var candidate in CampaignItemsFor(campaign, scope.Value))
                {
                    if (candidate.id == itemId)
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        private static IEnumerable<ICampaignItem> CampaignItemsFor(CampaignSummaryDto campaign, SlotAspect scope)
        {
            // Person, Equipment and Character search characters; Location, Environment and Set
            // search locations; PostFX searches post_fx. All and Scene fall to null, so they
            // search an empty list.
            IEnumerable<ICampaignItem> items = scope switch
            {
                SlotAspect.Person or SlotAspect.Equipment or SlotAspect.Character => campaign.characters,
                SlotAspect.Location or SlotAspect.Environment or SlotAspect.Set => campaign.locations,
                SlotAspect.PostFX => campaign.post_fx,
                _ => null,
            };
            // Also covers a campaign whose matching list is null.
            return items ?? Array.Empty<ICampaignItem>();
        }

        private static EquippableGroupDto CampaignPresetOf(ICampaignItem item)
        {
            // The preset is taken by the item's concrete type. Any other implementation of
            // ICampaignItem has no preset here.
            return item switch
            {
                CampaignCharacterDto character => character.preset,
                CampaignLocationDto location => location.preset,
                CampaignPostFxDto postFx => postFx.preset,
                _ => null,
            };
        }

        private EquippableGroupDto FindOutfitById(string id)
        {
            // Null and empty ids both give null, so bindings or entries without an id never match
            // a save.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            foreach (var outfit in _outfitStore.Outfits)
            {
                if (outfit.id == id)
                {
                    return outfit;
                }
            }

            return null;
        }

        // With no category picked the FaeScape saves show; otherwise every other save
        // of that category.
        private IReadOnlyList<EquippableGroupDto> FilterOutfitsByCategory()
        {
            // The category is read into a local before the query runs. Each outfit is then tested
            // against that value.
            var filter = _selectedCategory;
            // With no filter, only FaeScape saves pass. With a filter, FaeScape saves are always
            // excluded and the rest must have an EffectiveCategory equal to it.
            return _outfitStore.Outfits
                .Where(outfit => filter == null
                    ? OutfitContent.IsFaeScape(outfit)
                    : !OutfitContent.IsFaeScape(outfit) && OutfitContent.EffectiveCategory(outfit) == filter)
                .ToList();
        }

        // Every save, swept into its OWN content category (see OutfitContent.
        // EffectiveCategory), one section per category in AllSavesSections order;
        // a category with no saves gets no section.
        private IReadOnlyList<PlayOutfitSection> BuildOutfitSections()
        {
            // The first pass puts each save into exactly one bucket, keyed by its
            // EffectiveCategory. The second pass orders the buckets.
            var byCategory = new Dictionary<SlotAspect, List<EquippableGroupDto>>();
            foreach (var outfit in _outfitStore.Outfits)
            {
                var category = OutfitContent.EffectiveCategory(outfit);
                if (!byCategory.TryGetValue(category, out var bucket))
                {
                    bucket = new List<EquippableGroupDto>();
                    byCategory[category] = bucket;
                }
                bucket.Add(outfit);
            }

            var sections = new List<PlayOutfitSection>();
            foreach (var category in AllSavesSections)
            {
                // A bucket whose category is not in AllSavesSections is never shown, even if it
                // holds saves.
                if (byCategory.TryGetValue(category, out var outfits))
                {
                    sections.Add(new PlayOutfitSection
                    {
                        Title = OutfitContent.SectionTitle(_languageStore, category),
                        Outfits = outfits,
                    });
                }
            }
            return sections;
        }

        private void OnSaveCategorySelected(SlotAspect? category)
        {
            // Picking the already-open category still has to leave the All-Saves
            // section — this is how a user gets back from it.
            if (!_showAllSaves && _selectedCategory == category)
            {
                return;
            }
            _showAllSaves = false;
            _selectedCategory = category;
            RenderFromStore();
        }

        private void OnAllSavesSelected()
        {
            // Re-selecting All-Saves keeps the current category, so leaving All-Saves through the
            // same category returns to it.
            if (_showAllSaves)
            {
                return;
            }
            _showAllSaves = true;
            RenderFromStore();
        }

        private void OnSearchChanged(string query)
        {
            // Changes which saves are shown, never which are saved.
            _searchQuery = query ?? string.Empty;
            RenderFromStore();
        }

        /// <summary>
        /// If a selection event arrives with no save, it is ignored.
        /// </summary>
        private async void OnOutfitSelected(EquippableGroupDto outfit)
        {
            if (outfit == null)
            {
                return;
            }

            // Checked against the equipment as it is before the load starts, since the load itself
            // changes the equipment store.
            var replacesScene = OutfitContent.ReplacesWholeScene(outfit, _equipmentStore);

            // Mark the selection and the scene up front so the thumbnail highlight and
            // the renamed bar reflect the pick immediately, not only after the fae
            // finishes dressing. The identity rides along only when the outfit really
            // replaces the whole scene: a narrower outfit arrives alongside whatever
            // the scene already has fixed, and renaming the scene to that partial save
            // would be false.
            _selectedOutfit = outfit;
            if (replacesScene)
            {
                _selectDraftScene.Execute(outfit.id, outfit.name);
            }
            RenderFromStore();

            // The load runs after the render, so the highlight stays even if the load fails. A
            // failure is only logged.
            var result = await _loadOutfit.ExecuteAsync(outfit);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[Play] Load outfit failed: {result.Error}");
            }
        }

        // Confirm before deleting a save: a one-click delete with no recovery is too
        // easy to misfire.
        private void OnOutfitDeleteRequested(EquippableGroupDto outfit)
        {
            if (outfit == null)
            {
                return;
            }

            // A save without a name gets the generic question. Otherwise its name is passed as the
            // format argument to the translated text.
            var confirm = new ConfirmModal(
                string.IsNullOrEmpty(outfit.name)
                    ? _languageStore.Translate("Are you sure you want to delete this scene?")
                    : _languageStore.Translate("Are you sure you want to delete \"{0}\"?", outfit.name),
                _languageStore.Translate("Delete"),
                _languageStore.Translate("Cancel"));

            confirm.Confirmed += async () =>
            {
                // The modal is removed before the delete is awaited, so it closes right away
                // whether the delete succeeds or fails.
                confirm.RemoveFromHierarchy();

                var result = await _deleteOutfit.ExecuteAsync(outfit.id);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning($"[Play] Delete outfit failed: {result.Error}");
                    return;
                }

                // Nothing is unequipped locally: deleting whichever save was selected
                // only un-highlights its thumbnail and clears the scene identity bar.
                if (_selectedOutfit?.id == outfit.id)
                {
                    _selectedOutfit = null;
                    RenderFromStore();
                }
            };
            // Cancel only closes the modal.
            confirm.Cancelled += () => confirm.RemoveFromHierarchy();

            _view.Add(confirm);
        }

        // Renaming patches the save; the selection follows the renamed save when it
        // is the selected one. Failure leaves the old name standing and is logged.
        private async void OnRenameRequested(EquippableGroupDto outfit, string newName)
        {
            // A blank or whitespace-only name is ignored without contacting the rename use case.
            if (outfit == null || string.IsNullOrWhiteSpace(newName))
            {
                return;
            }

            var result = await _renameOutfit.ExecuteAsync(outfit, newName);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[Play] Rename failed: {result.Error}");
                return;
            }

            if (_selectedOutfit?.id == outfit.id)
            {
                // Takes the object returned by the rename, so the scene bar shows the new name.
                _selectedOutfit = result.Value;
            }

            RenderFromStore();
        }


        private void OnClearAllRequested()
        {
            // On an All-Saves section there is no "the category", so it clears the
            // FaeScape category, as it does when no category is picked.
            ClearCategory(_showAllSaves ? SlotAspect.All : _selectedCategory ?? SlotAspect.All);
        }

        /// <summary>
        /// Unequips everything in one category. FaeScape and PostFx also reset the
        /// post effects, and FaeScape drops the scene identity. Nothing is persisted:
        /// the saved outfit's own stash is untouched in every case.
        /// </summary>
        private void ClearCategory(SlotAspect category)
        {
            foreach (var slot in SlotRegistry.SlotsFor(category))
            {
                var kebab = SlotRegistry.Kebab(slot);
                // The count is read once, before any removal, and the item at index 0 is then
                // unequipped that many times. For example, three pieces in a slot give three calls
                // of Execute(kebab, 0).
                for (var count = _equipmentStore.GetEquipped(kebab).Count; count > 0; count--)
                {
                    _unequipItem.Execute(kebab, 0);
                }
            }

            // Only All and PostFX reset post effects. A Person clear leaves them as they are.
            if (category == SlotAspect.All || category == SlotAspect.PostFX)
            {
                _resetPostEffects.Execute();
            }

            // Only a full clear drops the selection and sets the draft's scene id and name to
            // null.
            if (category == SlotAspect.All)
            {
                _selectedOutfit = null;
                _selectDraftScene.Execute(null, null);
            }

            RenderFromStore();
        }

        // New Outfit: a draft with no unsaved work goes straight to naming
        // on a cleared slate. A draft with unsaved work asks first: Yes saves it
        // (in place, or through the Save dialog when it has no save), No keeps the
        // current items, Cancel stays here.
        private void OnNewOutfitRequested()
        {
            // With no category picked, the new outfit is a FaeScape.
            var category = _selectedCategory ?? SlotAspect.All;
            if (!_draftStore.IsDirty)
            {
                PromptNewOutfit(category, clearByDefault: true);
                return;
            }

            // Null when the draft's SceneId matches no save in the library. That decides whether
            // Yes saves in place or goes through the Save dialog.
            var current = OutfitLookup.FindById(_outfitStore, _draftStore.SceneId);
            var confirm = new ConfirmModal(
                current != null
                    ? _languageStore.Translate("Save current changes to “{0}”?", current.name)
                    : _languageStore.Translate("Save your current changes first?"),
                _languageStore.Translate("Yes"),
                _languageStore.Translate("No"),
                false,
                _languageStore.Translate("Cancel"));
            // Shared by the three handlers below. While a save from Yes is in flight, any other
            // button press does nothing, so the modal cannot close or start a second save.
            var saving = false;

            async Task SaveCurrentAsync()
            {
                saving = true;

                // Saving in place, exactly what the builder Save button does for
                // this same draft — thumbnail included; the category is the
                // scene's own.
                var savedCategory = OutfitContentReader.SavedCategory(current);
                // Captured with the save's own category at 512×512, the same size the other save
                // paths use. SaveCategory can give null content here only if `current` was null,
                // and this path runs only when it is not.
                var thumbnail = _thumbnailCapture?.CapturePng(512, 512, savedCategory);
                var saved = await _saveScene.ExecuteAsync(current.name, thumbnail, current.id, savedCategory, true, false);
                if (!saved.IsSuccess)
                {
                    _logger.LogWarning($"[Play] Save before a new outfit failed: {saved.Error}");
                    // Leave the prompt open so the user sees why and can retry.
                    confirm.ShowError(_languageStore.Translate(saved.Error));
                    // The flag is cleared on failure so the user can press Yes again or choose
                    // another button.
                    saving = false;
                    return;
                }

                confirm.RemoveFromHierarchy();
                _logger.Log($"[Play] Saved '{current.name}' as {savedCategory} ({saved.Value}).");
                // The library is reloaded before the name prompt opens, so NextDefaultName counts
                // the save that was just written.
                await _loadOutfits.ExecuteAsync();
                PromptNewOutfit(category, clearByDefault: true);
            }

            void ContinueToNamePrompt()
            {
                if (saving)
                {
                    return;
                }

                if (current != null)
                {
                    _ = SaveCurrentAsync();
                    return;
                }

                // No save for this draft (its save was deleted): save it
                // through the Save dialog first, then name the new outfit.
                confirm.RemoveFromHierarchy();
                // The name prompt opens only from the Save dialog's onSaved callback, after a
                // successful save. Cancelling that dialog ends the flow with nothing new created.
                OpenSaveModal(() => PromptNewOutfit(category, clearByDefault: true));
            }

            void FinishAndRename()
            {
                if (saving)
                {
                    return;
                }
                confirm.RemoveFromHierarchy();
                // clearByDefault false starts the name modal with the clear box unchecked, so the
                // current items carry into the new outfit.
                PromptNewOutfit(category, clearByDefault: false);
            }

            // Confirmed saves first. Cancelled goes on to naming while keeping the current items.
            // Dismissed only closes the modal.
            confirm.Confirmed += ContinueToNamePrompt;
            confirm.Cancelled += FinishAndRename;
            confirm.Dismissed += () =>
            {
                if (saving)
                {
                    return;
                }
                confirm.RemoveFromHierarchy();
            };
            _view.Add(confirm);
        }

        // New Outfit: name modal → Save dialog's overwrite check → into
        // that category's builder. Cancelling the name modal stops right there,
        // nothing created.
        private void PromptNewOutfit(SlotAspect category, bool clearByDefault)
        {
            // The suggested name depends on the category and on the saves already in the store.
            var defaultName = OutfitLookup.NextDefaultName(_outfitStore, category);
            var modal = new NameCampaignModal(
                _languageStore,
                NewOutfitMessage(category),
                _languageStore.Translate("Build"),
                null,
                "",
                defaultName,
                category == SlotAspect.PostFX
                    ? _languageStore.Translate("Reset current effects")
                    : _languageStore.Translate("Clear current items"),
                clearByDefault);
            // Blocks a second Confirm or a Cancel while the create is in flight, and is cleared
            // again on failure so the user can retry.
            var saving = false;

            async Task CreateAsync(string name, string overwriteId)
            {
                if (saving)
                {
                    return;
                }
                saving = true;

                byte[] thumbnail = null;
                // Checked clears the category first and saves with no thumbnail. Unchecked keeps
                // the items and captures a 512×512 thumbnail of them for the category.
                if (modal.IsChecked)
                {
                    ClearCategory(category);
                }
                else
                {
                    thumbnail = _thumbnailCapture?.CapturePng(512, 512, category);
                }

                // The overwrite id comes from the overwrite prompt: null creates a new save, and a
                // match's id replaces that save.
                var saved = await _saveScene.ExecuteAsync(name, thumbnail, overwriteId, category, true, true);
                if (!saved.IsSuccess)
                {
                    _logger.LogWarning($"[Play] New outfit failed: {saved.Error}");
                    modal.ShowError(saved.Error);
                    saving = false;
                    return;
                }

                modal.RemoveFromHierarchy();
                _logger.Log($"[Play] Created '{name}' as {category} ({saved.Value}); opening its builder.");

                await _loadOutfits.ExecuteAsync();
                // If the new id is not found after the reload, the previous selection stays.
                _selectedOutfit = FindOutfitById(saved.Value) ?? _selectedOutfit;
                RenderFromStore();

                // The builder opens only after a successful save, reload and render. A failed save
                // keeps the modal open with the error.
                OpenBuilderFor(category);
            }

            modal.Confirmed += name =>
            {
                if (saving)
                {
                    return;
                }
                // A blank name falls back to the suggested placeholder.
                var chosenName = string.IsNullOrWhiteSpace(name) ? defaultName : name;

                // The prompt calls back with the same-name save it found, or with null. That
                // match's id becomes the overwrite target passed to CreateAsync.
                SaveOverwritePrompt.Run(
                    _view, _languageStore, _outfitStore, chosenName, category,
                    match =>
                    {
                        _ = CreateAsync(chosenName, match?.id);
                    },
                    modal,
                    null,
                    null);
            };

            // Ignored while a create is running, so the modal cannot vanish from under a pending
            // save.
            modal.Cancelled += () =>
            {
                if (saving)
                {
                    return;
                }
                modal.RemoveFromHierarchy();
            };

            _view.Add(modal);
        }

        // The naming modal's one-line prompt, worded for the category.
        private string NewOutfitMessage(SlotAspect category) => category switch
        {
            SlotAspect.All => _languageStore.Translate("Name your FaeScape"),
            SlotAspect.Scene => _languageStore.Translate("Name your scene"),
            SlotAspect.Character => _languageStore.Translate("Name your character"),
            SlotAspect.Person => _languageStore.Translate("Name your person"),
            SlotAspect.Equipment => _languageStore.Translate("Name your equipment"),
            SlotAspect.Set => _languageStore.Translate("Name your stage set"),
            SlotAspect.Location => _languageStore.Translate("Name your location"),
            SlotAspect.Environment => _languageStore.Translate("Name your effects"),
            SlotAspect.PostFX => _languageStore.Translate("Name your PostFX"),
            _ => _languageStore.Translate("Name your PostFX"),
        };

        private void OpenBuilderFor(SlotAspect category)
        {
            // PostFX has its own screen and does not set _builderEntry.
            if (category == SlotAspect.PostFX)
            {
                _router.Show(ScreenId.PostEffectsBuilder, recordHistory: true);
                return;
            }

            // Fold down to a base aspect, then open that aspect's own builder.
            var target = category switch
            {
                SlotAspect.Equipment => SlotAspect.Equipment,
                SlotAspect.Set or SlotAspect.Location => SlotAspect.Location,
                SlotAspect.Environment => SlotAspect.Environment,
                _ => SlotAspect.Person,
            };
            _builderEntry.Request(target);
            _router.Show(BuilderRouting.ScreenForAspect(target), recordHistory: true);
        }

        // A hotkey's display name, counted from one.
        private static string HotkeyName(int hotbar, int index)
        {
            // For example, hotbar 0 and index 3 give "Hotbar 1 · Hotkey 4".
            return $"Hotbar {hotbar + 1} · Hotkey {index + 1}";
        }

        // The footer chevrons: selecting a bar is nothing but moving the window of
        // eight onto that bar's eight hotkeys.
        private void OnHotbarStepRequested(int step)
        {
            // Wraps around at either end of the eight hotbars.
            var count = HotkeyStore.HotbarCount;
            // The modulo is applied twice to keep the result non-negative. With a count of 8,
            // ShownHotbar 0 and step -1: (0 - 1) % 8 = -1, then (-1 + 8) % 8 = 7.
            _selectHotbar.Execute(((_hotkeyStore.ShownHotbar + step) % count + count) % count);
        }

        // The chosen save lands on the hotkey being set, bound by its id alone.
        private void OnHotkeyAssigned(int hotbar, int index, EquippableGroupDto outfit)
        {
            // A missing save leaves the hotkey as it is.
            if (outfit == null)
            {
                return;
            }

            _logger.Log($"[Play] '{outfit.name}' put on {HotkeyName(hotbar, index)}.");
            // No scope is stored, so pressing the hotkey later takes the full-select path in
            // OnHotkeyPressed.
            _assignHotkey.Execute(hotbar, index,
                new HotkeyBindingDto { outfit_id = outfit.id });
        }

        // A hot key, a keypad digit pressed in Play: the equippable the slot points
        // at loads into the current outfit, exactly as if picked from the library.
        // A narrowing binding loads only the picked part.
        private void OnHotkeyPressed(int hotbar, int index)
        {
            // An out-of-range hotbar or key is ignored before the store is read.
            if (hotbar < 0 || hotbar >= HotkeyStore.HotbarCount || index < 0 || index >= HotkeyStore.Count)
            {
                return;
            }

            var binding = _hotkeyStore.Binding(hotbar, index);
            // Only the name is needed for the log line. The icon is discarded.
            var source = HotkeySource(binding, out var name, out var _);
            if (source == null)
            {
                return;
            }

            _logger.Log($"[Play] {HotkeyName(hotbar, index)} — loading '{name}'.");
            var scope = binding.scope;
            // A save binding with no scope, or whose scope equals the save's own saved category,
            // loads exactly like a library pick. A scope narrower than the save, and every
            // campaign binding, which has no outfit_id, go through LoadNarrowed instead.
            if (binding.outfit_id != null && (scope == null || scope == OutfitContentReader.SavedCategory(source)))
            {
                OnOutfitSelected(source);
            }
            else
            {
                LoadNarrowed(scope is { } category
                    ? OutfitContentReader.ScopedTo(source, category)
                    : source);
            }
        }

        private async void LoadNarrowed(EquippableGroupDto preset)
        {
            // The scene is renamed but its id is set to null, so a narrowed load never links the
            // draft to an existing save.
            if (OutfitContent.ReplacesWholeScene(preset, _equipmentStore))
            {
                _selectDraftScene.Execute(null, preset.name);
            }
            // The selection becomes the narrowed preset itself, and the render happens before the
            // load finishes.
            _selectedOutfit = preset;
            RenderFromStore();

            var result = await _loadOutfit.ExecuteAsync(preset);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[Play] Hotkey load failed: {result.Error}");
            }
        }

        private void OnHotkeyClearRequested(int hotbar, int index)
        {
            _logger.Log($"[Play] {HotkeyName(hotbar, index)} cleared.");
            // A null binding empties the slot. The store's Changed event then re-renders it.
            _assignHotkey.Execute(hotbar, index, null);
        }

        private void OnHotkeyCategoryChosen(int hotbar, int index, SlotAspect scope)
        {
            // A picker with [Main Library | Campaigns] tabs, grouped for this
            // category.
            var label = _languageStore.Translate(PlayView.HotkeyCategoryLabel(scope));
            // The title numbers the hotbar and the key from one, as HotkeyName does.
            var modal = new ImportLibraryModal(_languageStore,
                _languageStore.Translate("Hotbar {0} · Hotkey {1}", hotbar + 1, index + 1),
                label,
                _imageLoader,
                emptyText: _languageStore.Translate("Nothing of this kind here yet."));
            modal.SetTabs(new[]
            {
                _languageStore.Translate("Main Library"),
                _languageStore.Translate("Campaigns"),
            });

            // Maps card ids to bindings. Refresh clears and refills it, so a pick can only resolve
            // to a card currently shown on the selected tab.
            var picks = new Dictionary<string, HotkeyBindingDto>();

            void Refresh()
            {
                picks.Clear();
                // Tab 0 lists library saves. Any other tab lists campaigns.
                modal.SetGroups(modal.SelectedTab == 0
                    ? HotkeyLibraryGroups(scope, picks)
                    : HotkeyCampaignGroups(scope, picks));
            }

            modal.TabSelected += _ => Refresh();
            // These subscriptions last only while the modal is attached. The detach callback
            // removes them, so a closed picker stops rebuilding.
            _outfitStore.Changed += Refresh;
            _campaignStore.Changed += Refresh;
            modal.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                _outfitStore.Changed -= Refresh;
                _campaignStore.Changed -= Refresh;
            });

            modal.Picked += card =>
            {
                modal.RemoveFromHierarchy();
                // The modal closes before the lookup. An id with no binding ends there with
                // nothing assigned.
                if (!picks.TryGetValue(card.Id, out var binding))
                {
                    return;
                }
                _logger.Log($"[Play] '{card.Title}' ({label}) put on {HotkeyName(hotbar, index)}.");
                _assignHotkey.Execute(hotbar, index, binding);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();

            // The first fill runs after the modal is in the overlay.
            _view.ShowSidebarOverlay(modal);
            Refresh();
        }

        // The saved categories whose presets can hold the scope: its own first, then the wider ones.
        private static IReadOnlyList<SlotAspect> PickerSectionsFor(SlotAspect scope)
        {
            // A saved category is kept when every component of the scope is among that category's
            // components. Walking AllSavesSections in reverse decides the order of the kept
            // sections.
            var parts = SlotRegistry.ComponentsOf(scope);
            return Enumerable.Reverse(AllSavesSections)
                .Where(section => parts.All(SlotRegistry.ComponentsOf(section).Contains))
                .ToList();
        }

        private IReadOnlyList<LibraryGroup> HotkeyLibraryGroups(
            SlotAspect scope,
            Dictionary<string, HotkeyBindingDto> picks)
        {
            var sections = PickerSectionsFor(scope);
            var cardsBySection = new Dictionary<SlotAspect, List<LibraryCard>>();
            foreach (var section in sections)
            {
                cardsBySection[section] = new List<LibraryCard>();
            }
            foreach (var outfit in _outfitStore.Outfits)
            {
                // A save is skipped if it has no id, has no content for the scope, or has an
                // effective category that is not one of the picker's sections.
                if (string.IsNullOrEmpty(outfit.id)
                    || !OutfitContentReader.HasContent(outfit, scope)
                    || !cardsBySection.TryGetValue(OutfitContent.EffectiveCategory(outfit), out var bucket))
                {
                    continue;
                }
                // The card id is the save id. The binding keeps the scope, so pressing this hotkey
                // loads only the scope's part unless the scope equals the save's category.
                picks[outfit.id] = new HotkeyBindingDto { outfit_id = outfit.id, scope = scope };
                bucket.Add(new LibraryCard
                {
                    Id = outfit.id,
                    Title = outfit.name,
                    Subtitle = OutfitContent.ContentLabel(_languageStore, outfit),
                    IconUrl = outfit.url,
                });
            }

            var groups = new List<LibraryGroup>();
            // Every picker section gets a group, even an empty one, unlike BuildOutfitSections,
            // which drops empty categories.
            foreach (var section in sections)
            {
                groups.Add(new LibraryGroup
                {
                    Title = OutfitContent.SectionTitle(_languageStore, section),
                    Cards = cardsBySection[section],
                });
            }
            return groups;
        }

        private IReadOnlyList<LibraryGroup> HotkeyCampaignGroups(
            SlotAspect scope,
            Dictionary<string, HotkeyBindingDto> picks)
        {
            var groups = new List<LibraryGroup>();
            // One collapsible group per campaign, in store order. A null campaign list gives no
            // groups.
            foreach (var campaign in _campaignStore.Campaigns ?? Array.Empty<CampaignSummaryDto>())
            {
                var cards = new List<LibraryCard>();
                foreach (var item in CampaignItemsFor(campaign, scope))
                {
                    // Items whose preset is null or holds nothing for the scope are left off.
                    if (!OutfitContentReader.HasContent(CampaignPresetOf(item), scope))
                    {
                        continue;
                    }
                    // The composite "campaign/item" key keeps the same item id in two campaigns
                    // from overwriting each other in picks.
                    var key = campaign.id + "/" + item.id;
                    picks[key] = new HotkeyBindingDto
                    {
                        campaign_id = campaign.id,
                        campaign_item_id = item.id,
                        scope = scope,
                    };
                    cards.Add(new LibraryCard
                    {
                        Id = key,
                        Title = item.name,
                        Subtitle = campaign.name,
                        IconUrl = item.icon_url,
                    });
                }
                // Added even when cards is empty, so every campaign is listed and shows the empty
                // text instead.
                groups.Add(new LibraryGroup
                {
                    Key = campaign.id,
                    Title = campaign.name,
                    Cards = cards,
                    Collapsible = true,
                    EmptyText = _languageStore.Translate("Nothing of this kind in this campaign."),
                });
            }
            return groups;
        }

        // ------------------------------------------------------------------
        // Equipped — everything on the live canvas, one row per piece.
        // ------------------------------------------------------------------
        // Replace: open the item's own builder pre-targeted at the item being
        // replaced, at its own slot.
        private void OnEquippedItemEditRequested(EverythingEquippedEntry entry)
        {
            // A null entry, or a slot with no base aspect, does nothing.
            var baseAspect = entry == null ? null : SlotRegistry.BaseAspectOf(entry.Slot);
            if (baseAspect == null)
            {
                return;
            }
            // The slot and subslot come from the row, so the builder targets the exact piece shown
            // in the Equipped list.
            _builderEntry.Request(baseAspect.Value, entry.Slot, entry.Subslot);
            _router.Show(BuilderRouting.ScreenForAspect(baseAspect.Value), recordHistory: true);
        }

        // Remove: unequip the piece outright and nothing else.
        private void OnEquippedItemRemoveRequested(EverythingEquippedEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            // Unequips by the row's subslot index. The Changed event from the store then rebuilds
            // the list with fresh indices.
            _unequipItem.Execute(SlotRegistry.Kebab(entry.Slot), entry.Subslot);
        }

        // Add: open that aspect's own builder in add mode.
        private void OnEquippedAddRequested(SlotAspect aspect)
        {
            // Reopen where this aspect was last left, at fae level (the defaults).
            Slot? lastSlot = _builderSelectionStore.TryGetLastSlot(aspect, out var remembered) ? remembered : null;
            _builderEntry.RequestAdd(aspect, lastSlot);
            _router.Show(BuilderRouting.ScreenForAspect(aspect), recordHistory: true);
        }

        // ------------------------------------------------------------------
        // Post Effects — each switch opens the post-effects builder on that
        // effect.
        // ------------------------------------------------------------------
        private void OnPostEffectRequested(PeEffect effect)
        {
            // The effect rides on _builderEntry to the post-effects builder.
            _builderEntry.RequestEffect(effect);
            _router.Show(ScreenId.PostEffectsBuilder, recordHistory: true);
        }

        private void OnPostFxRequested()
        {
            // Into the first effect the selected save actually uses, when it uses
            // any; otherwise the builder opens at its own default.
            var firstUsed = FirstUsedPostEffect(_selectedOutfit);
            if (firstUsed != null)
            {
                _builderEntry.RequestEffect(firstUsed.Value);
            }

            _router.Show(ScreenId.PostEffectsBuilder, recordHistory: true);
        }

        // The first post-fx switch in the save's own stash that carries an actual
        // intensity.
        private static PeEffect? FirstUsedPostEffect(EquippableGroupDto outfit)
        {
            // Only the "postfx" key of saved_auras is read. A missing key, a null list or a null
            // stash all give null.
            if (outfit?.saved_auras == null
                || !outfit.saved_auras.TryGetValue("postfx", out var pieces)
                || pieces == null)
            {
                return null;
            }
            // The pieces are read in order, and within each piece Color, Bloom, Distortion and
            // Vignette are checked in that order. For example, a first piece with bloom 0.4 and
            // vignette 0.2 gives Bloom.
            foreach (var piece in pieces)
            {
                var settings = piece?.settings;
                if (settings == null)
                {
                    continue;
                }
                if (settings.color.Intensity > 0)
                {
                    return PeEffect.Color;
                }
                if (settings.bloom.Intensity > 0)
                {
                    return PeEffect.Bloom;
                }
                if (settings.distortion.Intensity > 0)
                {
                    return PeEffect.Distortion;
                }
                if (settings.vignette.Intensity > 0)
                {
                    return PeEffect.Vignette;
                }
            }
            return null;
        }

        private void OnBackRequested()
        {
            // Where Back leads is decided by BackNavigator, which can use the snapshot from the
            // captor set in the constructor.
            _backNavigator.GoBack();
        }

        // The shared toolbar's New Scene: the prompt may offer the Save dialog
        // first, then resets the work area.
        private void OnNewSceneRequested()
        {
            // NewScenePrompt gets two callbacks: one opens the Save dialog and passes its onSaved
            // through, the other resets the work area.
            NewScenePrompt.Run(_view, _languageStore, _draftStore,
                onSaved => OpenSaveModal(onSaved: onSaved),
                ResetForNewScene);
        }

        // The work area with no scene identity at all.
        private void ResetForNewScene()
        {
            // The selection is dropped before the new character starts and the effects reset, and
            // a single render follows all three.
            _selectedOutfit = null;
            _startNewCharacter.Execute();
            _resetPostEffects.Execute();
            RenderFromStore();
        }

        private void OnSaveRequested() => OpenSaveModal();

        // The dialog opens on the draft's name, or the selected save's name when
        // the draft has none, and on the category of the draft's own save —
        // FaeScape when it has none.
        private void OpenSaveModal(Action onSaved = null)
        {
            // The draft's own name wins over the selected save's name. If both are null, the
            // dialog gets a null name.
            var existingName = _draftStore.SceneName ?? _selectedOutfit?.name;
            var modal = new SaveSceneModal(
                _languageStore,
                existingName,
                null,
                OutfitLookup.CategoryOf(_outfitStore, _draftStore.SceneId) ?? SlotAspect.All);
            var saving = false;

            async Task SaveAsync(
                string name,
                SlotAspect aspect,
                string overwriteId)
            {
                // The saving flag blocks a second Confirm while a save is in flight, and is reset
                // on failure so the user can retry.
                if (saving)
                {
                    return;
                }
                saving = true;

                // Saving a draft that a save already links to updates that SAME save,
                // and renames the draft with it; so does a draft with no scene yet.
                var updatesLinkedSave = OutfitLookup.SaveLinksDraft(_outfitStore, _draftStore.SceneId, aspect);
                // For example, a draft already linked to a save of the chosen aspect, or a draft
                // with no SceneId, is renamed to the new name. A draft linked to a save of another
                // aspect keeps its name.
                if (updatesLinkedSave || _draftStore.SceneId == null)
                {
                    _setDraftName.Execute(name);
                }
                // The thumbnail is captured for the aspect chosen in the dialog, not for the
                // draft's existing category.
                var thumbnail = _thumbnailCapture?.CapturePng(512, 512, aspect);
                var saved = await _saveScene.ExecuteAsync(name, thumbnail, overwriteId, aspect, updatesLinkedSave, false);
                if (!saved.IsSuccess)
                {
                    _logger.LogWarning($"[Play] Save failed: {saved.Error}");
                    modal.ShowError(saved.Error);
                    saving = false;
                    return;
                }

                modal.RemoveFromHierarchy();
                _logger.Log($"[Play] Saved '{name}' as {aspect} ({saved.Value}).");

                await _loadOutfits.ExecuteAsync();

                // FindOutfitById now resolves the just-created/updated save, so
                // re-selecting it restores the highlight.
                _selectedOutfit = FindOutfitById(saved.Value) ?? _selectedOutfit;
                RenderFromStore();
                // Called only after a successful save and reload, so the New Outfit flow continues
                // only after the save really exists.
                onSaved?.Invoke();
            }

            modal.Confirmed += (name, aspect) =>
            {
                if (saving)
                {
                    return;
                }

                // Unlike the other calls to the overwrite prompt, this one also gets the draft
                // store.
                SaveOverwritePrompt.Run(
                    _view, _languageStore, _outfitStore, name, aspect,
                    match =>
                    {
                        _ = SaveAsync(name, aspect, match?.id);
                    },
                    modal,
                    null,
                    _draftStore);
            };

            // Cancelling never calls onSaved, so a chained flow ends here.
            modal.Cancelled += () => modal.RemoveFromHierarchy();

            _view.Add(modal);
        }

        private void StartWatchingFileDrops()
        {
            // With no drop source, or one that does not support drops, no poll is scheduled and
            // _dropPoll stays null.
            if (_fileDrop == null || !_fileDrop.IsSupported)
            {
                return;
            }

            // Discard anything queued before Play opened — a drop from a previous
            // visit, or a drag that happened elsewhere entirely.
            _fileDrop.Clear();
            // The poll runs on the view's scheduler, so it runs only while the view can execute
            // scheduled items, and Dispose pauses it.
            _dropPoll = _view.schedule
                .Execute(PollFileDrops)
                .Every(DropPollMilliseconds);
        }

        // Takes one pending drop per poll. With the Load File modal open the drop is
        // imported into it; otherwise a drop over the Load File button opens the
        // modal and imports the dropped file, as if it had been picked there. A drop
        // anywhere else is discarded.
        private void PollFileDrops()
        {
            // Takes one drop and then clears the queue, so any other drops queued in the same
            // interval are discarded.
            if (!_fileDrop.TryDequeueDrop(out var drop) || drop == null)
            {
                return;
            }
            _fileDrop.Clear();

            // While the modal is open, the drop's position is not checked. Any drop imports.
            if (_loadModal != null)
            {
                _ = ImportAsync(drop.path);
                return;
            }

            // Drop coordinates are tested against the Load File button. Anywhere else, the drop
            // has already been cleared and is simply ignored.
            if (!_view.IsLoadButtonAt(drop.x, drop.y))
            {
                return;
            }

            _logger.Log($"[Play] Outfit file dropped on the load button: '{drop.path}'.");
            BeginImportOfDroppedFile(drop.path);
        }

        // Load from file: nothing touches the scene until the chosen file
        // is read and validated; import then commits it to the library and selects it.
        private void OnLoadFromFileRequested()
        {
            OpenLoadModal();
        }

        // Opens the Load File modal and returns it. The modal owns all browsing from
        // there: its own Browse button or a drop onto its drop area, so Play opens
        // nothing behind it.
        private ImportOutfitModal OpenLoadModal()
        {
            // The modal is told whether drops are supported.
            var modal = new ImportOutfitModal(_languageStore, _fileDrop != null && _fileDrop.IsSupported);
            modal.Cancelled += CloseLoadModal;
            modal.BrowseRequested += () => _ = BrowseAndImportAsync();
            // Set before the modal is shown, so the next poll routes drops into it.
            _loadModal = modal;
            _view.Add(modal);
            return modal;
        }

        // A drop onto the Load File button opens the modal in its busy state at once
        // and imports the dropped file straight into it — the same end state as
        // browsing and picking that file there, minus the picker.
        private void BeginImportOfDroppedFile(string path)
        {
            // The busy state is set before the import starts, so the modal never shows as idle in
            // between.
            OpenLoadModal().SetBusy(true);
            _ = ImportAsync(path);
        }

        private void CloseLoadModal()
        {
            // Safe to call with no modal open. Both cancelling and a successful commit end here.
            _loadModal?.RemoveFromHierarchy();
            _loadModal = null;
        }

        // Reached from the Load File modal's Browse button.
        private async Task BrowseAndImportAsync()
        {
            // Browsing is ignored while an import is already running.
            if (_importing)
            {
                return;
            }

            // The picker is filtered to zip files. A cancelled pick returns null or empty.
            var path = await _fileBrowser.OpenSingleFileAsync(
                _languageStore.Translate("Load Outfit From File"),
                new[] { "zip" });
            if (string.IsNullOrEmpty(path))
            {
                _logger.Log("[Play] Load cancelled at the file picker.");
                return;
            }

            await ImportAsync(path);
        }

        private async Task ImportAsync(string path)
        {
            if (_importing)
            {
                return;
            }
            // Set before the first await, so a drop or browse arriving during the read returns at
            // the guard.
            _importing = true;
            _loadModal?.SetBusy(true);

            var read = await _importOutfitFile.ReadAsync(path);
            if (!read.IsSuccess)
            {
                FailImport(read.Error);
                return;
            }

            // The manifest's name wins over the outfit's own name.
            var name = read.Value.manifest?.name ?? read.Value.outfit?.name;
            // The category read from the archived outfit is used to find same-name saves in that
            // category.
            var category = OutfitContentReader.SavedCategory(read.Value.outfit);

            // A same-name save is offered for overwrite: the incoming archive then
            // takes the existing save's id, so the library keeps exactly one save.
            SaveOverwritePrompt.Run(
                _view, _languageStore, _outfitStore, name, category,
                match =>
                {
                    if (match != null)
                    {
                        _logger.Log($"[Play] Import of '{name}' will overwrite existing save '{match.id}'.");
                    }
                    _ = CommitImportAsync(read.Value, match?.id, name);
                },
                _loadModal,
                CancelImport,
                null);
        }

        private async Task CommitImportAsync(OutfitArchiveDto archive, string overwriteId, string name)
        {
            // Busy again, since the overwrite prompt can sit between the read and the commit.
            _loadModal?.SetBusy(true);
            var added = await _importOutfitFile.AddToLibraryAsync(archive, overwriteId);
            if (!added.IsSuccess)
            {
                FailImport(added.Error);
                return;
            }

            // The flag is cleared and the modal closed before selecting, so the selection's load
            // runs with no import in progress.
            _importing = false;
            CloseLoadModal();

            _logger.Log($"[Play] Loaded '{name}' from file into the library; selecting it.");
            // The added save goes through the same path as a click in the library, scene identity
            // included when it replaces the whole scene.
            OnOutfitSelected(added.Value);
        }

        private void CancelImport()
        {
            // The modal stays open and idle, so another file can be chosen.
            _importing = false;
            _loadModal?.SetBusy(false);
            _logger.Log("[Play] Import abandoned at the overwrite prompt.");
        }

        private void FailImport(string error)
        {
            // The modal stays open with the translated error, so the user can try again.
            _importing = false;
            _loadModal?.SetBusy(false);
            _loadModal?.ShowError(_languageStore.Translate(error));
        }

        // Export Outfit To File: writes a self-contained .zip to a destination the
        // user picks.
        private async void OnOutfitExportRequested(EquippableGroupDto outfit)
        {
            if (outfit == null)
            {
                return;
            }

            // The archive is built before any picker opens. A failed build is logged and no dialog
            // is shown.
            var archived = await _exportOutfit.ExecuteAsync(outfit);
            if (!archived.IsSuccess)
            {
                _logger.LogWarning($"[Play] Export outfit failed: {archived.Error}");
                return;
            }
            var export = archived.Value;

            // The bytes and the suggested file name go to the file browser together, with "zip" as
            // the extension.
            var destination = await _fileBrowser.SaveFileAsync(
                _languageStore.Translate("Export Save"),
                export.suggestedFileName,
                "zip",
                export.archive);
            if (string.IsNullOrEmpty(destination))
            {
                // A cancelled pick is its own state, not an error.
                _logger.Log($"[Play] Export of '{outfit.name}' cancelled.");
                return;
            }

            _logger.Log($"[Play] Exported '{outfit.name}' to '{destination}'.");
        }

        // Screenshot: a 1920×1080 PNG of the scene as rendered (not
        // the 512×512 thumbnail a save uses), written only to a destination the user
        // confirms.
        private async void OnScreenshotRequested()
        {
            // Uses SlotAspect.All for the capture. With no capture service the result is null and
            // the screenshot stops here.
            var png = _thumbnailCapture?.CapturePng(
                1920,
                1080,
                SlotAspect.All);
            if (png == null)
            {
                _logger.LogWarning("[Play] Screenshot failed: no capture available.");
                return;
            }

            // The name carries a local-time stamp to the second, for example
            // scene-screenshot-20240101-093000.png.
            var fileName = $"scene-screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            var destination = await _fileBrowser.SaveFileAsync(
                _languageStore.Translate("Save Screenshot"),
                fileName,
                "png",
                png);
            if (string.IsNullOrEmpty(destination))
            {
                _logger.Log("[Play] Screenshot cancelled.");
                return;
            }

            _logger.Log($"[Play] Screenshot saved to '{destination}'.");
        }

        /// <summary>
        /// Removes every subscription made in the constructor and stops the drop poll.
        /// </summary>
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
            _view.NewOutfitRequested -= OnNewOutfitRequested;
            _view.SaveCategorySelected -= OnSaveCategorySelected;
            _view.SearchChanged -= OnSearchChanged;
            _view.AllSavesSelected -= OnAllSavesSelected;
            _view.HotkeyAssigned -= OnHotkeyAssigned;
            _view.HotkeyPressed -= OnHotkeyPressed;
            _view.HotkeyClearRequested -= OnHotkeyClearRequested;
            _view.HotkeyCategoryChosen -= OnHotkeyCategoryChosen;
            _view.HotbarStepRequested -= OnHotbarStepRequested;
            _view.EquippedItemEditRequested -= OnEquippedItemEditRequested;
            _view.EquippedItemRemoveRequested -= OnEquippedItemRemoveRequested;
            _view.EquippedAddRequested -= OnEquippedAddRequested;
            _view.PostEffectRequested -= OnPostEffectRequested;
            _outfitStore.Changed -= RenderFromStore;
            _equipmentStore.Changed -= RenderFromStore;
            _hotkeyStore.Changed -= RenderFromStore;
            _inventoryStore.Changed -= RenderFromStore;
            _userContentStore.Changed -= RenderFromStore;
            _postEffectsStore.Changed -= RenderFromStore;
            _campaignStore.Changed -= RenderFromStore;

            // Pausing stops further PollFileDrops calls, and clearing the field makes a second
            // Dispose a no-op for the poll.
            _dropPoll?.Pause();
            _dropPoll = null;
            _loadModal = null;
        }
    }
}
