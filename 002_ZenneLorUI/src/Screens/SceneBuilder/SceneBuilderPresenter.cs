/*
 * Drives the scene-building screen by turning view events and store Changed events into use-case
 * calls or edits to local selection fields. After each one it rebuilds a complete
 * SceneBuilderViewState with BuildState and pushes it to the view through RenderState. Selection
 * is an index into _activeCells, a flat list of (slot, subslot) pairs that each BuildState
 * refills, so any handler that reads it relies on the last build. Equip and upload paths set
 * _pendingSelectCell before their use case runs, so the next rebuild selects the new cell. Side
 * flows cover admin live transform editing, hair occluder editing, outfit import by picker or
 * polled file drop, and saving to a draft or a campaign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Screens.Play;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Models;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.Core.Settings;
using VelvoVo.ZenneLor.UI.Navigation;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// Implements IDisposable because it subscribes to the view, six stores and the model upload
    /// presenter, and it schedules a file-drop poll. Dispose must run before the screen is dropped,
    /// or those subscriptions keep calling into this instance.
    /// </summary>
    public sealed class SceneBuilderPresenter : IDisposable
    {
        private readonly SceneBuilderView _view;
        private readonly LanguageStore _languageStore;
        private readonly ScreenRouter _router;
        private readonly ILogger _logger;
        private readonly LoadInventoryUseCase _loadInventory;
        private readonly InventoryStore _inventoryStore;
        private readonly EquipmentStore _equipmentStore;
        private readonly EquipItemUseCase _equipItem;
        private readonly EquipUploadedItemUseCase _equipUploadedItem;
        private readonly DeleteUploadedItemUseCase _deleteUploadedItem;
        private readonly UnequipItemUseCase _unequipItem;
        private readonly SetSubslotTransformUseCase _setSubslotTransform;
        private readonly SetSubslotColorUseCase _setSubslotColor;
        private readonly SetSubslotHairOccluderUseCase _setSubslotHairOccluder;
        private readonly SetExperimentalFeaturesUseCase _setExperimentalFeatures;
        private readonly UploadGearItemUseCase _uploadGearItem;
        private readonly ModelUploadPresenter _modelUpload;
        private readonly SetItemFlagsUseCase _setItemFlags;
        private readonly AppendItemNoteUseCase _appendItemNote;
        private readonly LoadItemWorkflowTagsUseCase _loadWorkflowTags;
        private readonly SetItemWorkflowFlagsUseCase _setWorkflowFlags;
        private readonly SaveItemTransformUseCase _saveItemTransform;
        private readonly SetColorableNamesUseCase _setColorableNames;
        /// <summary>
        /// Holds admin colour-name edits for one cell only. _colorNameEdits maps a colorable's
        /// RawName to its new display name, and _colorEditsKey with _colorEditsIndex name the cell
        /// the edits belong to. BuildState clears the map whenever the selected cell differs.
        /// _colorNamesDirty tells the admin save to push the map.
        /// </summary>
        private bool _colorNamesDirty;
        private string _colorEditsKey;
        private readonly Dictionary<string, string> _colorNameEdits = new Dictionary<string, string>();
        /// <summary>
        /// Starts at -1 so it differs from the 0 index BuildState uses when nothing is selected,
        /// which forces the first build to initialise the edit key.
        /// </summary>
        private int _colorEditsIndex = -1;

        private readonly SaveItemDetailsUseCase _saveItemDetails;

        /// <summary>
        /// Created lazily by EnsureAdminTransformPanel and then reused for the life of the
        /// presenter.
        /// </summary>
        private AdminTransformPanel _adminTransformPanel;
        /// <summary>
        /// The _liveEdit fields describe one open admin edit session, bound to a single cell and
        /// item. The Original fields hold what Cancel and a reverting EndEditSession restore.
        /// _liveEditDirty records that the mounted transform changed since the session began or was
        /// last saved. EndEditSession resets all of them.
        /// </summary>
        private int _liveEditIndex = -1;
        private bool _liveEditActive;
        private string _liveEditKey;
        private InventoryAssetBundleDto _liveEditBundle;
        private string _liveEditItemId;
        private TransformOverride? _liveEditOriginal;
        private string _liveEditOriginalName;
        private string _liveEditOriginalDesc;
        private bool _liveEditDirty;
        /// <summary>
        /// Toggled from the view. SyncTransformEditor forces it back to false whenever the admin
        /// editor cannot be shown, so a later toggle starts from closed.
        /// </summary>
        private bool _transformPanelOpen;
        /// <summary>
        /// A 66 ms repeating job on the panel's scheduler that copies the mounted object's live
        /// transform into the panel. It is paused, not discarded, when the panel closes.
        /// </summary>
        private IVisualElementScheduledItem _liveTransformSync;

        private readonly IFileBrowser _fileBrowser;
        private readonly IGearMounter _gearMounter;
        private readonly SessionStore _sessionStore;
        private readonly EditModeStore _editModeStore;
        private readonly SaveSceneUseCase _saveScene;
        private readonly SceneSnapshotBuilder _sceneSnapshots;
        private readonly IThumbnailCapture _thumbnailCapture;
        private readonly IThumbnailStore _thumbnailStore;
        private readonly DraftStore _draftStore;
        private readonly SetDraftNameUseCase _setDraftName;
        private readonly StartNewCharacterUseCase _startNewCharacter;
        private readonly ResetPostEffectsUseCase _resetPostEffects;
        private readonly PostEffectsStore _postEffectsStore;
        private readonly UserContentStore _userContentStore;
        private readonly OutfitStore _outfitStore;
        private readonly LoadOutfitsUseCase _loadOutfits;
        private readonly ImportOutfitArchiveUseCase _importOutfitArchive;

        private readonly IFileDropSource _fileDrop;
        /// <summary>
        /// Repeating job, every DropPollMilliseconds, that pulls dropped files from _fileDrop. It
        /// stays null when drops are unsupported.
        /// </summary>
        private IVisualElementScheduledItem _dropPoll;
        private const long DropPollMilliseconds = 120;
        /// <summary>
        /// Non-null while the import modal is open. OnFileDropped uses it to accept a drop anywhere
        /// on the screen instead of only on the import button.
        /// </summary>
        private ImportOutfitModal _importModal;
        /// <summary>
        /// Set for the whole await of one archive import, so a second browse or drop is ignored
        /// until it finishes.
        /// </summary>
        private bool _importing;
        /// <summary>
        /// Prevents stacking a second unsaved-changes prompt while one is already shown.
        /// </summary>
        private bool _importPromptOpen;

        private readonly BuilderSelectionStore _builderSelectionStore;
        private readonly RecordBuilderSelectionUseCase _recordBuilderSelection;
        private readonly CampaignBuildSession _campaignBuild;
        private readonly CampaignEditUseCase _campaignEdit;
        private readonly NavigationGuard _navigationGuard;
        private readonly BackNavigator _backNavigator;
        private SceneBuilderViewState _state;
        /// <summary>
        /// Index into _activeCells across all member slots of the active category, not a subslot
        /// within one slot. It may equal _activeCells.Count, which means the empty add cell when
        /// CanEquipMore is true.
        /// </summary>
        private int _selectedSubslot;
        /// <summary>
        /// A (slot, subslot) pair to select on the next BuildState. It is needed because the flat
        /// index is only known after _activeCells is rebuilt, and BuildState consumes it once.
        /// </summary>
        private (Slot Slot, int Index)? _pendingSelectCell;
        /// <summary>
        /// Parallel to the EquippedItems list BuildState returns: entry i names the slot and
        /// subslot of equipped item i.
        /// </summary>
        private readonly List<(Slot Slot, int Index)> _activeCells = new List<(Slot, int)>();
        /// <summary>
        /// Keyed by the primary slot of a category, so returning to a tab restores the cell last
        /// selected there.
        /// </summary>
        private readonly Dictionary<Slot, int> _lastSelectedSubslotBySlot = new Dictionary<Slot, int>();
        /// <summary>
        /// When true, a scale change on any axis sets all three axes to the same value.
        /// </summary>
        private bool _scaleLinked = true;
        /// <summary>
        /// -1 means no colorable is selected. BuildState resets it to 0 or -1 whenever it falls out
        /// of range.
        /// </summary>
        private int _selectedColorable = -1;
        /// <summary>
        /// Cell and item id whose hair region tint is shown. BuildState drops it if the mode, the
        /// cell or the item in that cell changes.
        /// </summary>
        private (string SlotKey, int Index, string ItemId)? _hairRegionCell;
        /// <summary>
        /// Records that a show call was sent, so SyncHairRegion sends a single hide call once the
        /// cell is cleared.
        /// </summary>
        private bool _hairTintShown;
        private string _searchQuery = string.Empty;
        private bool _sortDescending;
        private InventoryCategoryDto _selectedTag;
        private bool _showOtherSlots;
        private bool _paperDollActive;

        /// <summary>
        /// The optional arguments choose the starting tab and cell. With addFlow the empty cell
        /// after the equipped items is selected. An explicit slot plus subslot selects that exact
        /// cell. Otherwise the last equipped cell is selected. Fields are assigned before the first
        /// BuildState, handlers are subscribed before campaign mode may replace the state, and the
        /// first render comes before the inventory and outfit loads start.
        /// </summary>
        public SceneBuilderPresenter(
            SceneBuilderView view,
            LanguageStore languageStore,
            ScreenRouter router,
            ILogger logger,
            LoadInventoryUseCase loadInventory,
            InventoryStore inventoryStore,
            EquipmentStore equipmentStore,
            EquipItemUseCase equipItem,
            EquipUploadedItemUseCase equipUploadedItem,
            DeleteUploadedItemUseCase deleteUploadedItem,
            UnequipItemUseCase unequipItem,
            SetSubslotTransformUseCase setSubslotTransform,
            SetSubslotColorUseCase setSubslotColor,
            SetSubslotHairOccluderUseCase setSubslotHairOccluder,
            SetExperimentalFeaturesUseCase setExperimentalFeatures,
            UploadGearItemUseCase uploadGearItem,
            ModelUploadStore modelUploadStore,
            ModelUploadUseCase modelUpload,
            SetItemFlagsUseCase setItemFlags,
            AppendItemNoteUseCase appendItemNote,
            LoadItemWorkflowTagsUseCase loadWorkflowTags,
            SetItemWorkflowFlagsUseCase setWorkflowFlags,
            SaveItemTransformUseCase saveItemTransform,
            SetColorableNamesUseCase setColorableNames,
            SaveItemDetailsUseCase saveItemDetails,
            IFileBrowser fileBrowser,
            IGearMounter gearMounter,
            SessionStore sessionStore,
            EditModeStore editModeStore,
            SaveSceneUseCase saveScene,
            SceneSnapshotBuilder sceneSnapshots,
            IThumbnailCapture thumbnailCapture,
            IThumbnailStore thumbnailStore,
            DraftStore draftStore,
            SetDraftNameUseCase setDraftName,
            StartNewCharacterUseCase startNewCharacter,
            ResetPostEffectsUseCase resetPostEffects,
            PostEffectsStore postEffectsStore,
            UserContentStore userContentStore,
            OutfitStore outfitStore,
            LoadOutfitsUseCase loadOutfits,
            ImportOutfitArchiveUseCase importOutfitArchive,
            IFileDropSource fileDrop,
            BuilderSelectionStore builderSelectionStore,
            RecordBuilderSelectionUseCase recordBuilderSelection,
            CampaignBuildSession campaignBuild,
            CampaignEditUseCase campaignEdit,
            NavigationGuard navigationGuard,
            BackNavigator backNavigator,
            SlotAspect initialAspect = SlotAspect.Person,
            Slot? initialSlot = null,
            int? initialSubslot = null,
            bool showEverythingEquipped = false,
            bool addFlow = false)
        {
            _view = view;
            _languageStore = languageStore;
            _router = router;
            _logger = logger;
            _loadInventory = loadInventory;
            _inventoryStore = inventoryStore;
            _equipmentStore = equipmentStore;
            _equipItem = equipItem;
            _equipUploadedItem = equipUploadedItem;
            _deleteUploadedItem = deleteUploadedItem;
            _unequipItem = unequipItem;
            _setSubslotTransform = setSubslotTransform;
            _setSubslotColor = setSubslotColor;
            _setSubslotHairOccluder = setSubslotHairOccluder;
            _setExperimentalFeatures = setExperimentalFeatures;
            _uploadGearItem = uploadGearItem;
            _setItemFlags = setItemFlags;
            _appendItemNote = appendItemNote;
            _loadWorkflowTags = loadWorkflowTags;
            _setWorkflowFlags = setWorkflowFlags;
            _saveItemTransform = saveItemTransform;
            _setColorableNames = setColorableNames;
            _saveItemDetails = saveItemDetails;
            _fileBrowser = fileBrowser;
            _gearMounter = gearMounter;
            _sessionStore = sessionStore;
            _editModeStore = editModeStore;
            _saveScene = saveScene;
            _sceneSnapshots = sceneSnapshots;
            _thumbnailCapture = thumbnailCapture;
            _thumbnailStore = thumbnailStore;
            _draftStore = draftStore;
            _setDraftName = setDraftName;
            _startNewCharacter = startNewCharacter;
            _resetPostEffects = resetPostEffects;
            _postEffectsStore = postEffectsStore;
            _userContentStore = userContentStore;
            _outfitStore = outfitStore;
            _loadOutfits = loadOutfits;
            _importOutfitArchive = importOutfitArchive;
            _fileDrop = fileDrop;
            _builderSelectionStore = builderSelectionStore;
            _recordBuilderSelection = recordBuilderSelection;
            _campaignBuild = campaignBuild;
            _campaignEdit = campaignEdit;
            _navigationGuard = navigationGuard;
            _backNavigator = backNavigator;

            // Built here rather than injected, and sharing the view and its preview frame. Its
            // Created event selects the cell the new model item went into.
            _modelUpload = new ModelUploadPresenter(
                view, view.PreviewFrame, languageStore, modelUploadStore, modelUpload, fileBrowser);
            _modelUpload.Created += OnModelItemCreated;

            // The lambda reads _state and _selectedSubslot when it is invoked, so it reports the
            // selection current at that moment, not the one at construction.
            _backNavigator.SetCaptor(() => new SelectionSnapshot
            {
                BuilderTarget = new BuilderEntryIntent.SceneTarget
                {
                    Aspect = _state.ActiveAspect,
                    Slot = _state.ActiveSlot,
                    Subslot = _selectedSubslot
                }
            });

            // With no initial slot the aspect's default slot is used. PrimarySlotFor then maps
            // that slot to the key slot of its category, which the tab, counts and remembered
            // selections are keyed by.
            Slot resolvedSlot = initialSlot ?? SlotRegistry.DefaultFor(initialAspect);
            Slot primary = SlotRegistry.PrimarySlotFor(initialAspect, resolvedSlot);
            _recordBuilderSelection.Execute(initialAspect, primary);
            if (addFlow)
            {
                // Example: two items equipped in the category selects index 2, the empty cell
                // after them. If the category is full, BuildState clamps this back to the last
                // item.
                _selectedSubslot = CategoryEquippedCount(initialAspect, primary);
            }
            else if (initialSlot.HasValue && initialSubslot.HasValue)
            {
                // Only stored here, because _activeCells is empty until BuildState turns the pair
                // into a flat index.
                _pendingSelectCell = (initialSlot.Value, initialSubslot.Value);
            }
            else
            {
                // Selects the last equipped cell, or 0 when the category is empty.
                _selectedSubslot = DefaultSelectionFor(initialAspect, primary);
            }
            _paperDollActive = showEverythingEquipped;
            _state = BuildState(initialAspect, primary, SbTransformMode.Position);

            _view.AspectSelected += OnAspectSelected;
            _view.SlotSelected += OnSlotSelected;
            _view.TransformModeSelected += OnTransformModeSelected;
            _view.ItemSelected += OnItemSelected;
            _view.ItemPublishToggleRequested += OnItemPublishToggleRequested;
            _view.ItemAddNoteRequested += OnItemAddNoteRequested;
            _view.ItemDeleteRequested += OnItemDeleteRequested;
            _view.TransformToggleRequested += OnTransformToggleRequested;
            _view.SearchChanged += OnSearchChanged;
            _view.SortToggled += OnSortToggled;
            _view.TagSelected += OnTagSelected;
            _view.OtherSlotsToggled += OnOtherSlotsToggled;
            _view.SubslotSelected += OnSubslotSelected;
            _view.SubslotUnequipRequested += OnSubslotUnequipRequested;
            _view.AxisValueChanged += OnAxisValueChanged;
            _view.ScaleLinkToggled += OnScaleLinkToggled;
            _view.ColorableSelected += OnColorableSelected;
            _view.ColorableNameChanged += OnColorableNameChanged;
            _view.ColorChanged += OnColorChanged;
            _view.HairOccluderToggled += OnHairOccluderToggled;
            _view.HairShapeChanged += OnHairShapeChanged;
            _view.HairPartToggled += OnHairPartToggled;
            _view.HairRegionToggled += OnHairRegionToggled;
            _view.SaveRequested += OnSaveRequested;
            _view.ImportRequested += OnImportRequested;
            _view.ScreenshotRequested += OnScreenshotRequested;
            _view.NewCharacterRequested += OnNewCharacterRequested;
            _view.UploadRequested += OnUploadRequested;
            _view.PostEffectsRequested += OnPostEffectsRequested;
            _view.BackRequested += OnBackRequested;
            _view.PaperDollToggled += OnPaperDollToggled;
            _view.PaperDollItemSelected += OnPaperDollItemSelected;
            _view.PaperDollItemDeleteRequested += OnPaperDollItemDeleteRequested;

            _inventoryStore.Changed += OnInventoryChanged;
            _userContentStore.Changed += OnInventoryChanged;
            _equipmentStore.Changed += OnEquipmentChanged;
            _postEffectsStore.Changed += OnPostEffectsChanged;
            _sessionStore.Changed += OnSessionChanged;
            _editModeStore.Changed += OnEditModeChanged;

            // Campaign mode replaces _state with its own starting tab, so it must come after the
            // first BuildState and before the render.
            StartWatchingFileDrops();
            if (_campaignBuild.Active)
            {
                EnterCampaignMode();
            }
            RenderState();
            // Neither load is awaited. The constructor returns with a first render built from
            // whatever the stores hold now.
            _loadInventory.ExecuteAsync();
            _loadOutfits.ExecuteAsync();
        }

        /// <summary>
        /// Recomputes the whole view state from the stores and the local selection fields. Along
        /// the way it refills _activeCells, resolves _pendingSelectCell, clamps _selectedSubslot,
        /// resets colour edits when the cell changes and may clear _hairRegionCell. Handlers call
        /// it from store Changed events, so a store write added here could loop back into it.
        /// </summary>
        private SceneBuilderViewState BuildState(SlotAspect aspect, Slot slot, SbTransformMode mode)
        {
            // Must run first: it refills _activeCells, which the pending-cell lookup and hasActive
            // below read.
            IReadOnlyList<InventoryItemDto> equipped = BuildEquippedItems(aspect, slot);
            bool canEquipMore = CanEquipMore(aspect, slot);

            // Linear search of the new cells. If the pair is absent, for example because an equip
            // did not land, _selectedSubslot keeps its previous value. The pending pair is cleared
            // either way, so it affects one build only.
            if (_pendingSelectCell is { } pending)
            {
                for (int i = 0; i < _activeCells.Count; i++)
                {
                    if (_activeCells[i].Slot == pending.Slot && _activeCells[i].Index == pending.Index)
                    {
                        _selectedSubslot = i;
                        break;
                    }
                }
                _pendingSelectCell = null;
            }

            // Example: 3 equipped with room gives a maximum of 3, the add cell. A full category of
            // 4 gives 3. An empty category with no room gives 0.
            int maxSelectableIndex = canEquipMore ? equipped.Count : Math.Max(0, equipped.Count - 1);
            int selected = Math.Clamp(_selectedSubslot, 0, maxSelectableIndex);
            _selectedSubslot = selected;

            // False when the add cell is selected or nothing is equipped. The transform is then
            // identity and there are no colorables, hair state or item id.
            bool hasActive = selected < _activeCells.Count;
            string activeSlotKey = hasActive ? SlotRegistry.Kebab(_activeCells[selected].Slot) : null;
            int activeIndex = hasActive ? _activeCells[selected].Index : 0;
            // Moving to another cell discards unsaved colour-name edits, so names typed for one
            // item are never applied to another.
            if (activeSlotKey != _colorEditsKey || activeIndex != _colorEditsIndex)
            {
                _colorNameEdits.Clear();
                _colorNamesDirty = false;
                _colorEditsKey = activeSlotKey;
                _colorEditsIndex = activeIndex;
            }
            TransformDelta transform = hasActive
                ? _equipmentStore.GetTransform(activeSlotKey, activeIndex)
                : TransformDelta.Identity;

            // Shoulders and HideHair fall back to Position when the selected cell cannot use them,
            // so changing cells does not leave an unusable mode selected.
            bool canMoveShoulders = hasActive && _gearMounter.HasShoulders(activeSlotKey, activeIndex);
            if (mode == SbTransformMode.Shoulders && !canMoveShoulders)
            {
                mode = SbTransformMode.Position;
            }

            HairOccluderInfoDto occluderInfo = hasActive
                ? _gearMounter.GetHairOccluder(activeSlotKey, activeIndex)
                : null;
            bool canHideHair = hasActive && HairOccluderSettings.IsOffered(activeSlotKey, occluderInfo);
            if (mode == SbTransformMode.HideHair && !canHideHair)
            {
                mode = SbTransformMode.Position;
            }

            // The tint is tied to the item as well as the cell. Example: equipping a different
            // item into the same cell changes activeItemId and drops the tint.
            string activeItemId = hasActive ? ItemIdAt(activeSlotKey, activeIndex) : null;
            if (_hairRegionCell is { } region &&
                (mode != SbTransformMode.HideHair ||
                 region.SlotKey != activeSlotKey ||
                 region.Index != activeIndex ||
                 region.ItemId != activeItemId))
            {
                _hairRegionCell = null;
            }
            // Built only in HideHair mode. BuildHairState may also clear _hairRegionCell when the
            // occluder cannot be changed.
            SbHairOccluderState occluderState = mode == SbTransformMode.HideHair
                ? BuildHairState(activeSlotKey, activeIndex, occluderInfo)
                : null;

            IReadOnlyList<ColorableDescriptor> colorables = hasActive
                ? _gearMounter.GetColorables(activeSlotKey, activeIndex)
                : Array.Empty<ColorableDescriptor>();
            IReadOnlyList<Rgba> colorValues = hasActive
                ? BuildColorValues(activeSlotKey, activeIndex, colorables)
                : Array.Empty<Rgba>();
            // An admin edit keyed by RawName overrides the descriptor's DisplayName. A colorable
            // with a null RawName always shows its DisplayName.
            string[] colorNames = new string[colorables.Count];
            for (int i = 0; i < colorables.Count; i++)
            {
                string rawName = colorables[i].RawName;
                colorNames[i] = rawName != null && _colorNameEdits.TryGetValue(rawName, out string edited)
                    ? edited
                    : colorables[i].DisplayName;
            }
            // Example: the previous cell had 5 colorables with index 3 selected and the new cell
            // has 2, so the selection resets to 0.
            if (colorables.Count == 0)
            {
                _selectedColorable = -1;
            }
            else if (_selectedColorable < 0 || _selectedColorable >= colorables.Count)
            {
                _selectedColorable = 0;
            }

            // The other-slot list is built only while its toggle is on. Otherwise it is an empty
            // list, so its Arrange call costs nothing.
            IReadOnlyList<InventoryItemDto> catalog = ListedCatalog();
            IReadOnlyList<InventoryItemDto> tabItems = FilterItems(catalog, aspect, slot);
            List<InventoryItemDto> others = _showOtherSlots
                ? OtherSlotItems(catalog, aspect, slot)
                : new List<InventoryItemDto>();

            int? activeTagId = _selectedTag?.id;
            return new SceneBuilderViewState
            {
                CharacterName = _campaignBuild.Active
                    ? CampaignBuildTitle()
                    : CapitalizeFirst(_draftStore.SceneName)
                      ?? _languageStore.Translate("Unsaved Scene"),
                AspectLabel = _paperDollActive
                    ? _languageStore.Translate("Everything")
                    : _languageStore.Translate(SlotRegistry.DisplayName(aspect)) + ",",
                SlotLabel = _paperDollActive ? string.Empty : _languageStore.TranslateIn("slot", SlotRegistry.CategoryDisplayName(aspect, slot)),
                ActiveAspect = aspect,
                ActiveSlot = slot,
                TransformMode = mode,
                Items = InventoryListing.Arrange(tabItems, _searchQuery, activeTagId, _sortDescending),
                OtherSlotItems = InventoryListing.Arrange(others, _searchQuery, activeTagId, _sortDescending),
                SearchQuery = _searchQuery,
                SortDescending = _sortDescending,
                TagsAvailable = InventoryListing.AnyTagged(catalog),
                Tags = TagsOnOffer(tabItems, others),
                SelectedTag = _selectedTag,
                ShowOtherSlots = _showOtherSlots,
                EquippedItems = equipped,
                SelectedSubslot = selected,
                CanEquipMore = canEquipMore,
                SelectedTransform = transform,
                CanMoveShoulders = canMoveShoulders,
                CanHideHair = canHideHair,
                HairOccluder = occluderState,
                Colorables = colorables,
                ColorableValues = colorValues,
                ColorableNames = colorNames,
                SelectedColorable = _selectedColorable,
                IsAdmin = _sessionStore.IsAdmin && _editModeStore.IsEnabled,
                ShowTransformToggle = _sessionStore.IsAdmin && _editModeStore.IsEnabled &&
                                      hasActive && selected < equipped.Count &&
                                      equipped[selected] != null,
                ShowEverythingEquipped = _paperDollActive,
                AllEquippedItems = _paperDollActive ? BuildAllEquippedItems() : Array.Empty<EverythingEquippedEntry>(),
                FeatureCounts = FeatureBarCounts.From(_equipmentStore, _postEffectsStore),
                CategoryEquippedCounts = BuildCategoryEquippedCounts(aspect)
            };
        }

        /// <summary>
        /// Merges the cell's stored settings with the item's occluder info via Effective. It turns
        /// Edge, Radius, Head and Height from fractions into 0–100 slider values, for example a
        /// stored radius of 0.35 shows as 35. Tilt and Lift pass through unscaled, matching the
        /// division in OnHairShapeChanged.
        /// </summary>
        private SbHairOccluderState BuildHairState(string slotKey, int index, HairOccluderInfoDto info)
        {
            HairOccluderSettingsDto effective = HairOccluderSettings.Effective(
                _equipmentStore.GetHairOccluder(slotKey, index), info);

            HashSet<string> excluded = new HashSet<string>(effective.Excluded);
            List<SbHairPartState> parts = new List<SbHairPartState>();
            int included = 0;
            // info can be null for an active cell with no occluder data. The part list is then
            // empty and included stays 0.
            foreach (OccluderPartDto part in info?.Parts ?? Array.Empty<OccluderPartDto>())
            {
                bool isIncluded = !excluded.Contains(part.Id);
                if (isIncluded)
                {
                    included++;
                }
                parts.Add(new SbHairPartState
                {
                    Id = part.Id,
                    Name = part.Name,
                    IsIncluded = isIncluded
                });
            }

            // Parts can be toggled only for items with occluder info that are not worn on the
            // body, and changed only while the occluder is on. Otherwise the region tint is
            // dropped here, before ShowRegion is computed.
            bool canToggle = info != null && !info.OnBody;
            bool canChange = canToggle && effective.IsOn;
            if (!canChange)
            {
                _hairRegionCell = null;
            }

            return new SbHairOccluderState
            {
                IsOn = effective.IsOn,
                Edge = effective.Shape.Edge * 100f,
                Radius = effective.Shape.Radius * 100f,
                Tilt = effective.Shape.Tilt,
                Head = effective.Shape.Head * 100f,
                Lift = effective.Shape.Lift,
                Height = effective.Shape.Height * 100f,
                ShowRegion = _hairRegionCell != null,
                Parts = parts,
                CanToggle = canToggle,
                CanChange = canChange,
                Status = HairStatus(info, effective, included)
            };
        }

        /// <summary>
        /// Returns the first matching message in this order: no info gives none, on-body, occluder
        /// off gives none, no parts included, segmentation off. A null result shows no status.
        /// </summary>
        private string HairStatus(HairOccluderInfoDto info, HairOccluderSettingsDto effective, int included)
        {
            if (info == null)
            {
                return null;
            }
            if (info.OnBody)
            {
                return _languageStore.Translate("Hide Hair is for items worn on the head (hats, wigs): on the body it would hide nothing.");
            }
            if (!effective.IsOn)
            {
                return null;
            }
            if (included == 0)
            {
                return _languageStore.Translate("Nothing to find the item's bottom edge from: tick a part.");
            }
            if (!_setExperimentalFeatures.IsOn(ExperimentalFeature.HairSegmentation))
            {
                return _languageStore.Translate(
                    "Your own hair is hidden only with Hair Segmentation on, in Settings ▸ AR Settings. 3D hair under a hat is kept inside it either way.");
            }
            return null;
        }

        /// <summary>
        /// Returns null for an index outside the slot's equipped list, including -1.
        /// </summary>
        private string ItemIdAt(string slotKey, int index)
        {
            IReadOnlyList<string> ids = _equipmentStore.GetEquipped(slotKey);
            return index >= 0 && index < ids.Count ? ids[index] : null;
        }

        /// <summary>
        /// Keyed by the first member of each category of the aspect, with each count covering all
        /// members of that category.
        /// </summary>
        private IReadOnlyDictionary<Slot, int> BuildCategoryEquippedCounts(SlotAspect aspect)
        {
            var counts = new Dictionary<Slot, int>();
            IReadOnlyList<IReadOnlyList<Slot>> categories = SlotRegistry.CategoriesFor(aspect);
            foreach (IReadOnlyList<Slot> category in categories)
            {
                counts[category[0]] = CategoryEquippedCount(aspect, category[0]);
            }
            return counts;
        }

        /// <summary>
        /// Covers every slot of SlotAspect.All. Ids found in neither store are skipped, but Subslot
        /// keeps the true index. Example: a slot holding [a, unknown, c] yields entries with
        /// Subslot 0 and 2.
        /// </summary>
        private IReadOnlyList<EverythingEquippedEntry> BuildAllEquippedItems()
        {
            var entries = new List<EverythingEquippedEntry>();
            foreach (Slot slot in SlotRegistry.SlotsFor(SlotAspect.All))
            {
                string key = SlotRegistry.Kebab(slot);
                IReadOnlyList<string> ids = _equipmentStore.GetEquipped(key);
                for (int i = 0; i < ids.Count; i++)
                {
                    InventoryItemDto item = FindInventoryItem(ids[i]);
                    if (item != null)
                    {
                        entries.Add(new EverythingEquippedEntry
                        {
                            Item = item,
                            Slot = slot,
                            Subslot = i
                        });
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// True as soon as any member slot holds fewer than MaxSubslots items. A category with no
        /// members returns false.
        /// </summary>
        private bool CanEquipMore(SlotAspect aspect, Slot primarySlot)
        {
            IReadOnlyList<Slot> members = SlotRegistry.CategoryMembers(aspect, primarySlot);
            foreach (Slot s in members)
            {
                if (_equipmentStore.GetEquipped(SlotRegistry.Kebab(s)).Count < SlotRegistry.MaxSubslots)
                {
                    return true;
                }
            }
            return false;
        }

        private int CategoryEquippedCount(SlotAspect aspect, Slot primarySlot)
        {
            return _equipmentStore.CountEquipped(SlotRegistry.CategoryMembers(aspect, primarySlot));
        }

        /// <summary>
        /// Local uploads resolve through their stored slot key. Catalog items take the first slot
        /// binding that maps to a known slot in this category. Null means the item belongs outside
        /// the category, which is how OtherSlotItems selects.
        /// </summary>
        private static Slot? ResolveItemSlot(InventoryItemDto item, IReadOnlyList<Slot> members)
        {
            if (item.is_local_upload)
            {
                return ResolveUploadSlot(item, members);
            }
            if (item.slots == null)
            {
                return null;
            }
            foreach (InventoryItemSlotDto binding in item.slots)
            {
                if (SlotRegistry.FromDbId(binding.slot_id) is Slot slot && MembersContain(members, slot))
                {
                    return slot;
                }
            }
            return null;
        }

        /// <summary>
        /// An upload with no slot key falls into the category's first member, so it resolves in
        /// every category that has members and is never counted as an other-slot item.
        /// </summary>
        private static Slot? ResolveUploadSlot(InventoryItemDto item, IReadOnlyList<Slot> members)
        {
            if (string.IsNullOrEmpty(item.local_slot_key))
            {
                return members.Count > 0 ? members[0] : (Slot?)null;
            }
            return SlotRegistry.FromKebab(item.local_slot_key) is Slot slot && MembersContain(members, slot)
                ? slot
                : (Slot?)null;
        }

        private static bool IsWingItem(InventoryItemDto item)
        {
            return !string.IsNullOrEmpty(item.name)
                && item.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool MembersContain(IReadOnlyList<Slot> members, Slot slot)
        {
            foreach (Slot member in members)
            {
                if (member == slot)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// char.ToUpper with no culture argument uses the current culture.
        /// </summary>
        private static string CapitalizeFirst(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return char.ToUpper(value[0]).ToString() + value.Substring(1);
        }

        /// <summary>
        /// Stored colours may be fewer than the colorables or contain nulls, and each gap takes the
        /// descriptor's default. Example: 3 colorables with stored [red, null] give [red, default
        /// 1, default 2].
        /// </summary>
        private IReadOnlyList<Rgba> BuildColorValues(string slotKey, int subslotIndex, IReadOnlyList<ColorableDescriptor> colorables)
        {
            if (colorables.Count == 0)
            {
                return Array.Empty<Rgba>();
            }
            IReadOnlyList<Rgba?> stored = _equipmentStore.GetColors(slotKey, subslotIndex);
            var values = new Rgba[colorables.Count];
            for (int i = 0; i < colorables.Count; i++)
            {
                Rgba? s = i < stored.Count ? stored[i] : null;
                values[i] = s ?? colorables[i].DefaultColor;
            }
            return values;
        }

        /// <summary>
        /// Example: 3 equipped selects index 2. None equipped selects 0, the add cell.
        /// </summary>
        private int DefaultSelectionFor(SlotAspect aspect, Slot primarySlot)
        {
            int equippedCount = CategoryEquippedCount(aspect, primarySlot);
            return Math.Max(0, equippedCount - 1);
        }

        /// <summary>
        /// A remembered index is returned as is. BuildState clamps it if items were removed since
        /// it was stored.
        /// </summary>
        private int ResolveSelectionFor(SlotAspect aspect, Slot primarySlot)
        {
            if (!_lastSelectedSubslotBySlot.TryGetValue(primarySlot, out int last))
            {
                return DefaultSelectionFor(aspect, primarySlot);
            }
            return last;
        }

        /// <summary>
        /// The full store list is returned for non-admins and for admins in edit mode. Only an
        /// admin outside edit mode gets the list cut down to items PlayersGet accepts.
        /// </summary>
        private IReadOnlyList<InventoryItemDto> ListedCatalog()
        {
            IReadOnlyList<InventoryItemDto> all = _inventoryStore.Items;
            if (!_sessionStore.IsAdmin || _editModeStore.IsEnabled)
            {
                return all;
            }
            var listed = new List<InventoryItemDto>(all.Count);
            foreach (InventoryItemDto item in all)
            {
                if (InventoryListing.PlayersGet(item))
                {
                    listed.Add(item);
                }
            }
            return listed;
        }

        /// <summary>
        /// Output is grouped by member order, with catalog items before uploads within each member.
        /// Example: for members [A, B] the order is A catalog, A uploads, B catalog, B uploads.
        /// Each item resolves to at most one member, so the nested loops add no duplicates.
        /// </summary>
        private IReadOnlyList<InventoryItemDto> FilterItems(IReadOnlyList<InventoryItemDto> catalog,
            SlotAspect aspect, Slot primarySlot)
        {
            IReadOnlyList<Slot> members = SlotRegistry.CategoryMembers(aspect, primarySlot);
            var result = new List<InventoryItemDto>();
            foreach (Slot member in members)
            {
                foreach (InventoryItemDto item in catalog)
                {
                    if (ResolveItemSlot(item, members) == member)
                    {
                        result.Add(item);
                    }
                }
                foreach (InventoryItemDto upload in _userContentStore.Items)
                {
                    if (ResolveItemSlot(upload, members) == member)
                    {
                        result.Add(upload);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Collects catalog items and uploads whose slot resolves outside this category's members.
        /// </summary>
        private List<InventoryItemDto> OtherSlotItems(IReadOnlyList<InventoryItemDto> catalog,
            SlotAspect aspect, Slot primarySlot)
        {
            IReadOnlyList<Slot> members = SlotRegistry.CategoryMembers(aspect, primarySlot);
            var result = new List<InventoryItemDto>();
            foreach (InventoryItemDto item in catalog)
            {
                if (ResolveItemSlot(item, members) == null)
                {
                    result.Add(item);
                }
            }
            foreach (InventoryItemDto upload in _userContentStore.Items)
            {
                if (ResolveItemSlot(upload, members) == null)
                {
                    result.Add(upload);
                }
            }
            return result;
        }

        /// <summary>
        /// If the selected tag appears on none of the candidates, it is inserted first so the
        /// active filter stays visible in the list.
        /// </summary>
        private IReadOnlyList<InventoryCategoryDto> TagsOnOffer(IReadOnlyList<InventoryItemDto> tabItems,
            IReadOnlyList<InventoryItemDto> otherItems)
        {
            var candidates = new List<InventoryItemDto>(tabItems);
            candidates.AddRange(otherItems);
            List<InventoryCategoryDto> tags = InventoryListing.TagsOf(candidates);
            if (_selectedTag != null && !tags.Exists(tag => tag.id == _selectedTag.id))
            {
                tags.Insert(0, _selectedTag);
            }
            return tags;
        }

        /// <summary>
        /// Clears and refills _activeCells in step with the returned list, so index i in each
        /// describes the same cell. Ids with no inventory entry add a null item, which keeps the
        /// two lists aligned.
        /// </summary>
        private IReadOnlyList<InventoryItemDto> BuildEquippedItems(SlotAspect aspect, Slot primarySlot)
        {
            _activeCells.Clear();
            IReadOnlyList<Slot> members = SlotRegistry.CategoryMembers(aspect, primarySlot);
            var result = new List<InventoryItemDto>();
            foreach (Slot member in members)
            {
                string key = SlotRegistry.Kebab(member);
                IReadOnlyList<string> ids = _equipmentStore.GetEquipped(key);
                for (int i = 0; i < ids.Count; i++)
                {
                    _activeCells.Add((member, i));
                    result.Add(FindInventoryItem(ids[i]));
                }
            }
            return result;
        }

        /// <summary>
        /// Uploads are searched before the inventory, so an id present in both resolves to the
        /// upload. A null id returns null without searching.
        /// </summary>
        private InventoryItemDto FindInventoryItem(string id)
        {
            if (id == null)
            {
                return null;
            }
            foreach (InventoryItemDto upload in _userContentStore.Items)
            {
                if (upload.id == id)
                {
                    return upload;
                }
            }
            foreach (InventoryItemDto item in _inventoryStore.Items)
            {
                if (item.id == id)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Each store-change handler rebuilds with the current aspect, slot and mode and
        /// re-renders. Selection fields carry over and BuildState clamps them.
        /// </summary>
        private void OnInventoryChanged()
        {
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        private void OnEquipmentChanged()
        {
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        private void OnPostEffectsChanged()
        {
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        private void OnSessionChanged()
        {
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        private void OnEditModeChanged()
        {
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Render comes first because SyncTransformEditor and SyncHairRegion read the _state just
        /// rebuilt.
        /// </summary>
        private void RenderState()
        {
            _view.Render(_state);
            SyncTransformEditor();
            SyncHairRegion();
        }

        /// <summary>
        /// Re-sends the show call on every render while a cell is set. After the cell is cleared it
        /// sends a single hide call, guarded by _hairTintShown.
        /// </summary>
        private void SyncHairRegion()
        {
            if (_hairRegionCell is { } region)
            {
                _setSubslotHairOccluder.ShowRegion(region.SlotKey, region.Index, show: true);
                _hairTintShown = true;
                return;
            }
            if (!_hairTintShown)
            {
                return;
            }
            _setSubslotHairOccluder.ShowRegion(null, 0, show: false);
            _hairTintShown = false;
        }

        private void OnTransformToggleRequested()
        {
            _transformPanelOpen = !_transformPanelOpen;
            SyncTransformEditor();
        }

        /// <summary>
        /// Decides on each render whether the admin transform panel may show. That needs admin
        /// tools, a resolved item at the selected cell, and a live transform from the mounter. It
        /// also keeps the edit session bound to the cell and item that are currently selected.
        /// </summary>
        private void SyncTransformEditor()
        {
            int index = _state.SelectedSubslot;
            bool wantAdmin = _state.IsAdmin
                             && index >= 0
                             && index < _activeCells.Count
                             && index < _state.EquippedItems.Count
                             && _state.EquippedItems[index] != null;

            string activeSlotKey = null;
            int activeIndex = -1;
            TransformOverride? live = null;
            if (wantAdmin)
            {
                (Slot slot, int i) = _activeCells[index];
                activeSlotKey = SlotRegistry.Kebab(slot);
                activeIndex = i;
                live = _gearMounter.GetLiveTransform(activeSlotKey, activeIndex);
                // No live transform means the mounter has nothing to edit for this cell, so it is
                // treated like a non-admin state.
                if (live == null)
                {
                    wantAdmin = false;
                }
            }

            // Reverts any unsaved live changes, closes the panel and hides it. The next toggle
            // then opens it fresh.
            if (!wantAdmin)
            {
                EndEditSession(revert: true);
                _transformPanelOpen = false;
                if (_adminTransformPanel != null)
                {
                    _adminTransformPanel.style.display = DisplayStyle.None;
                }
                return;
            }

            // A different cell reverts the old cell's unsaved transform. The same cell holding a
            // different item ends the session without reverting, so the old item's original
            // transform is not written onto the new item.
            if (_liveEditActive && (_liveEditKey != activeSlotKey || _liveEditIndex != activeIndex))
            {
                EndEditSession(revert: true);
            }
            else if (_liveEditActive && _liveEditItemId != _state.EquippedItems[index].id)
            {
                EndEditSession(revert: false);
            }

            // A closed panel is hidden and its polling paused, but the session stays open, so
            // reopening it shows the unsaved edits again.
            if (!_transformPanelOpen)
            {
                if (_adminTransformPanel != null)
                {
                    _adminTransformPanel.style.display = DisplayStyle.None;
                }
                StopLiveTransformSync();
                return;
            }

            EnsureAdminTransformPanel();
            // Starts a session that captures the live transform, bundle and details as the
            // baseline that Cancel and revert restore.
            if (!_liveEditActive)
            {
                InventoryItemDto slotItem = _state.EquippedItems[index];
                _liveEditActive = true;
                _liveEditKey = activeSlotKey;
                _liveEditIndex = activeIndex;
                _liveEditBundle = FirstBundle(slotItem);
                _liveEditItemId = slotItem.id;
                _liveEditOriginal = live.Value;
                _liveEditOriginalName = slotItem.name;
                _liveEditOriginalDesc = slotItem.description;
                _liveEditDirty = false;
                _adminTransformPanel.SetValues(live.Value);
                _adminTransformPanel.SetDetails(slotItem.name, slotItem.description);
                _adminTransformPanel.ClearStatus();
            }
            _adminTransformPanel.style.display = DisplayStyle.Flex;
            StartLiveTransformSync();
        }

        /// <summary>
        /// The repeating job is created once on the panel's scheduler and reused. The immediate
        /// sync fills the panel without waiting for the first 66 ms tick.
        /// </summary>
        private void StartLiveTransformSync()
        {
            if (_adminTransformPanel == null)
            {
                return;
            }
            if (_liveTransformSync == null)
            {
                _liveTransformSync = _adminTransformPanel.schedule.Execute(SyncPanelFromScene).Every(66);
            }
            _liveTransformSync.Resume();
            SyncPanelFromScene();
        }

        private void StopLiveTransformSync()
        {
            _liveTransformSync?.Pause();
        }

        /// <summary>
        /// Uses SyncValues rather than SetValues, so the panel follows the mounted object's
        /// transform while it is open. It returns quietly when no session or live transform exists.
        /// </summary>
        private void SyncPanelFromScene()
        {
            if (!_liveEditActive || _liveEditKey == null || _adminTransformPanel == null)
            {
                return;
            }
            TransformOverride? live = _gearMounter.GetLiveTransform(_liveEditKey, _liveEditIndex);
            if (live == null)
            {
                return;
            }
            _adminTransformPanel.SyncValues(live.Value);
        }

        /// <summary>
        /// Created hidden and added to the view only once. The handlers attached here stay for the
        /// presenter's lifetime.
        /// </summary>
        private void EnsureAdminTransformPanel()
        {
            if (_adminTransformPanel != null)
            {
                return;
            }
            _adminTransformPanel = new AdminTransformPanel
            {
                style = { display = DisplayStyle.None }
            };
            _adminTransformPanel.Changed += OnAdminTransformChanged;
            _adminTransformPanel.SaveRequested += OnAdminTransformSaveRequested;
            _adminTransformPanel.CancelRequested += OnAdminTransformCancelRequested;
            _view.Add(_adminTransformPanel);
        }

        /// <summary>
        /// Writes only to the mounted object and marks the session dirty. Nothing is stored until
        /// Save, and EndEditSession or Cancel can restore the original.
        /// </summary>
        private void OnAdminTransformChanged(TransformOverride transform)
        {
            if (!_liveEditActive || _liveEditKey == null)
            {
                return;
            }
            _gearMounter.SetLiveTransform(_liveEditKey, _liveEditIndex, transform);
            _liveEditDirty = true;
        }

        /// <summary>
        /// Saves in order: colour names, then transform, then name and description. The first
        /// failure shows its error and skips the rest, leaving the baseline and dirty flags
        /// unchanged, so Cancel still restores the last saved values. Steps that already succeeded
        /// stay saved.
        /// </summary>
        private async void OnAdminTransformSaveRequested()
        {
            if (!_liveEditActive || _adminTransformPanel == null)
            {
                return;
            }
            if (_liveEditBundle == null)
            {
                _adminTransformPanel.ShowError("This item has no asset bundle to save to.");
                return;
            }

            // Values are read before any await, so later panel edits are not part of this save.
            TransformOverride values = _adminTransformPanel.CurrentValues;
            string name = _adminTransformPanel.CurrentName;
            string desc = _adminTransformPanel.CurrentDescription;
            _adminTransformPanel.SetBusy(true);

            if (_colorNamesDirty)
            {
                Result<bool> namesResult = await _setColorableNames.ExecuteAsync(_liveEditBundle, _colorNameEdits);
                if (!namesResult.IsSuccess)
                {
                    _logger.LogWarning("[SceneBuilder] Save colorable names failed: " + namesResult.Error);
                    _adminTransformPanel.ShowError(namesResult.Error);
                    return;
                }
            }

            Result<bool> result = await _saveItemTransform.ExecuteAsync(_liveEditBundle, values);
            if (!result.IsSuccess)
            {
                _logger.LogWarning("[SceneBuilder] Save transform failed: " + result.Error);
                _adminTransformPanel.ShowError(result.Error);
                return;
            }
            // string.Equals compares ordinally and treats two nulls as equal. Details are sent
            // only when the name or description differs from the session baseline and an item id
            // exists.
            bool detailsChanged = !string.Equals(name, _liveEditOriginalName)
                                  || !string.Equals(desc, _liveEditOriginalDesc);
            if (detailsChanged && !string.IsNullOrEmpty(_liveEditItemId))
            {
                Result<bool> detailsResult = await _saveItemDetails.ExecuteAsync(_liveEditItemId, name, desc);
                if (!detailsResult.IsSuccess)
                {
                    _logger.LogWarning("[SceneBuilder] Save details failed: " + detailsResult.Error);
                    _adminTransformPanel.ShowError(detailsResult.Error);
                    return;
                }
            }
            // On success the saved values become the new baseline for Cancel and revert.
            _liveEditOriginal = values;
            _liveEditOriginalName = name;
            _liveEditOriginalDesc = desc;
            _liveEditDirty = false;
            _colorNamesDirty = false;
            _adminTransformPanel.ShowSuccess("Saved to registry.");
        }

        private void OnAdminTransformCancelRequested()
        {
            if (!_liveEditActive || _liveEditOriginal == null || _liveEditKey == null)
            {
                return;
            }
            _gearMounter.SetLiveTransform(_liveEditKey, _liveEditIndex, _liveEditOriginal.Value);
            _adminTransformPanel.SetValues(_liveEditOriginal.Value);
            _adminTransformPanel.SetDetails(_liveEditOriginalName, _liveEditOriginalDesc);
            _adminTransformPanel.ClearStatus();
            _liveEditDirty = false;

            // Colour-name edits are discarded too. The rebuild shows the original names again.
            if (_colorNameEdits.Count > 0)
            {
                _colorNameEdits.Clear();
                _colorNamesDirty = false;
                _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
                RenderState();
            }
        }

        /// <summary>
        /// A null name is stored as an empty string. No rebuild follows, so the view keeps the text
        /// as typed until the next build.
        /// </summary>
        private void OnColorableNameChanged(int index, string name)
        {
            if (index < 0 || index >= _state.Colorables.Count)
            {
                return;
            }
            string rawName = _state.Colorables[index].RawName;
            if (string.IsNullOrEmpty(rawName))
            {
                return;
            }
            _colorNameEdits[rawName] = name ?? string.Empty;
            _colorNamesDirty = true;
        }

        /// <summary>
        /// With revert, the original transform is written back only if the session made changes.
        /// Without revert, whatever is mounted stays. Either way every session field is reset and
        /// polling paused.
        /// </summary>
        private void EndEditSession(bool revert)
        {
            if (revert && _liveEditActive && _liveEditDirty
                && _liveEditOriginal != null && _liveEditKey != null)
            {
                _gearMounter.SetLiveTransform(_liveEditKey, _liveEditIndex, _liveEditOriginal.Value);
            }
            StopLiveTransformSync();
            _liveEditActive = false;
            _liveEditKey = null;
            _liveEditIndex = -1;
            _liveEditBundle = null;
            _liveEditItemId = null;
            _liveEditOriginal = null;
            _liveEditOriginalName = null;
            _liveEditOriginalDesc = null;
            _liveEditDirty = false;
        }

        /// <summary>
        /// Returns null for a null item or an empty bundle array. The save handler then reports
        /// that there is nothing to save to.
        /// </summary>
        private static InventoryAssetBundleDto FirstBundle(InventoryItemDto item)
        {
            InventoryAssetBundleDto[] bundles = item?.assetbundles;
            return bundles is { Length: > 0 } ? bundles[0] : null;
        }

        /// <summary>
        /// Leaving paper-doll mode, it opens the aspect's last visited slot or its default. It
        /// stores the current tab's selection and restores the target tab's remembered or default
        /// cell before rebuilding.
        /// </summary>
        private void OnAspectSelected(SlotAspect aspect)
        {
            _paperDollActive = false;
            Slot primary = _builderSelectionStore.TryGetLastSlot(aspect, out Slot lastVisited)
                ? lastVisited
                : SlotRegistry.DefaultFor(aspect);
            // Keyed by the current primary slot, so coming back to this tab via
            // ResolveSelectionFor restores this cell.
            _lastSelectedSubslotBySlot[_state.ActiveSlot] = _selectedSubslot;
            _selectedSubslot = ResolveSelectionFor(aspect, primary);
            _state = BuildState(aspect, primary, _state.TransformMode);
            _recordBuilderSelection.Execute(aspect, primary);
            RenderState();
            _logger.Log($"[SceneBuilder] Aspect: {aspect}");
        }

        private void OnSlotSelected(Slot slot)
        {
            _paperDollActive = false;
            _lastSelectedSubslotBySlot[_state.ActiveSlot] = _selectedSubslot;
            _selectedSubslot = ResolveSelectionFor(_state.ActiveAspect, slot);
            _state = BuildState(_state.ActiveAspect, slot, _state.TransformMode);
            _recordBuilderSelection.Execute(_state.ActiveAspect, slot);
            RenderState();
            _logger.Log($"[SceneBuilder] Slot: {slot}");
        }

        private void OnPaperDollToggled()
        {
            _paperDollActive = !_paperDollActive;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Leaves paper-doll mode and opens the tab holding the clicked entry. The aspect comes
        /// from the slot's base aspect, falling back to the current one. The pending pair then
        /// selects the exact cell of that item.
        /// </summary>
        private void OnPaperDollItemSelected(EverythingEquippedEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            _paperDollActive = false;
            SlotAspect aspect = SlotRegistry.BaseAspectOf(entry.Slot) ?? _state.ActiveAspect;
            Slot primary = SlotRegistry.PrimarySlotFor(aspect, entry.Slot);
            _lastSelectedSubslotBySlot[_state.ActiveSlot] = _selectedSubslot;
            _pendingSelectCell = (entry.Slot, entry.Subslot);
            _state = BuildState(aspect, primary, _state.TransformMode);
            RenderState();
        }

        private void OnPaperDollItemDeleteRequested(EverythingEquippedEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            // Unequips by the entry's own slot and subslot, regardless of which tab is active.
            _unequipItem.Execute(SlotRegistry.Kebab(entry.Slot), entry.Subslot);
        }

        private void OnTransformModeSelected(SbTransformMode mode)
        {
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, mode);
            RenderState();
            _logger.Log($"[SceneBuilder] Transform: {mode}");
        }

        /// <summary>
        /// Uses the same bound as BuildState. Example: with 2 cells and room, 0..2 is accepted, the
        /// add cell included. Without room, 0..1 is accepted.
        /// </summary>
        private void OnSubslotSelected(int index)
        {
            int upper = _state.CanEquipMore ? _activeCells.Count : _activeCells.Count - 1;
            if (index < 0 || index > upper)
            {
                return;
            }
            _selectedSubslot = index;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Equips a clicked item. Catalog items need at least one asset bundle, but local uploads
        /// do not. The slot is the item's own slot in the active category, else the selected cell's
        /// slot, else the category's first member.
        /// </summary>
        private async void OnItemSelected(InventoryItemDto item)
        {
            if (item == null)
            {
                return;
            }
            if (!item.is_local_upload && (item.assetbundles == null || item.assetbundles.Length == 0))
            {
                _logger.LogWarning($"[SceneBuilder] Item '{item.id}' has no asset bundles.");
                return;
            }

            IReadOnlyList<Slot> members = SlotRegistry.CategoryMembers(_state.ActiveAspect, _state.ActiveSlot);
            Slot? slot = ResolveItemSlot(item, members) ?? SlotForOtherSlotItem(members);
            if (slot == null)
            {
                _logger.LogWarning($"[SceneBuilder] Item '{item.id}' has no slot in the active category.");
                return;
            }

            string slotKey = SlotRegistry.Kebab(slot.Value);
            IReadOnlyList<string> equippedInSlot = _equipmentStore.GetEquipped(slotKey);
            // Replaces the selected cell if it is in the resolved slot, otherwise appends.
            // Example: with (B, 1) selected and an item resolving to A, which holds 2 items, the
            // index is 2.
            int index = _selectedSubslot < _activeCells.Count
                ? (_activeCells[_selectedSubslot].Slot == slot.Value
                    ? _activeCells[_selectedSubslot].Index
                    : equippedInSlot.Count)
                : equippedInSlot.Count;
            // The cap applies only to appends. Replacing an existing cell in a full slot is
            // allowed.
            if (index >= equippedInSlot.Count && equippedInSlot.Count >= SlotRegistry.MaxSubslots)
            {
                _logger.Log($"[SceneBuilder] Slot '{slotKey}' at cap ({SlotRegistry.MaxSubslots}); ignoring equip.");
                return;
            }

            _logger.Log($"[SceneBuilder] Equip '{item.name}' → slot '{slotKey}'[{index}]");
            // Set before the await, so a rebuild triggered while the equip runs selects the target
            // cell.
            _pendingSelectCell = (slot.Value, index);
            if (item.is_local_upload)
            {
                await _equipUploadedItem.ExecuteAsync(slotKey, index, item);
                return;
            }
            await _equipItem.ExecuteAsync(slotKey, index, item.id, item.name, item.assetbundles[0]);
        }

        private Slot? SlotForOtherSlotItem(IReadOnlyList<Slot> members)
        {
            if (_selectedSubslot < _activeCells.Count)
            {
                return _activeCells[_selectedSubslot].Slot;
            }
            return members.Count > 0 ? members[0] : (Slot?)null;
        }

        /// <summary>
        /// Unpublishing applies at once, while publishing first asks for confirmation. Local
        /// uploads and items without an id are ignored.
        /// </summary>
        private void OnItemPublishToggleRequested(InventoryItemDto item, bool isPublished)
        {
            if (item == null || string.IsNullOrEmpty(item.id))
            {
                return;
            }
            if (item.is_local_upload)
            {
                _logger.Log($"[SceneBuilder] Ignoring publish toggle on local upload '{item.id}'.");
                return;
            }
            if (!isPublished)
            {
                ApplyPublish(item, false);
                return;
            }
            string name = string.IsNullOrEmpty(item.name) ? "this item" : item.name;
            var confirm = new ConfirmModal($"Publish “{name}”? It will become visible to all users.", "Publish", "Cancel");
            confirm.Confirmed += () => { confirm.RemoveFromHierarchy(); ApplyPublish(item, true); };
            confirm.Cancelled += () => confirm.RemoveFromHierarchy();
            _view.Add(confirm);
        }

        /// <summary>
        /// async void, so failures are only logged and nothing is shown to the user.
        /// </summary>
        private async void ApplyPublish(InventoryItemDto item, bool isPublished)
        {
            Result<bool> result = await _setItemFlags.ExecuteAsync(item.id, isPublished);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[SceneBuilder] Publish update failed for '{item.id}': {result.Error}");
            }
        }

        /// <summary>
        /// Only local uploads can be deleted here. Confirmation text names the item when it has a
        /// name.
        /// </summary>
        private void OnItemDeleteRequested(InventoryItemDto item)
        {
            if (item == null || !item.is_local_upload)
            {
                return;
            }
            string message = string.IsNullOrEmpty(item.name)
                ? _languageStore.Translate("Delete this upload? It also comes off wherever it's worn, and saved outfits will load without it.")
                : _languageStore.Translate("Delete “{0}”? It also comes off wherever it's worn, and saved outfits will load without it.", item.name);
            var confirm = new ConfirmModal(message,
                _languageStore.Translate("Delete"), _languageStore.Translate("Cancel"));
            confirm.Confirmed += () => { confirm.RemoveFromHierarchy(); DeleteUpload(item); };
            confirm.Cancelled += () => confirm.RemoveFromHierarchy();
            _view.Add(confirm);
        }

        /// <summary>
        /// The selection is moved back by the number of copies of the item that sit before it.
        /// Example: selection 3 with copies at cells 0 and 2 gives shift 2, so the selection
        /// becomes 1, the same other item once both copies go. The shift is applied before the
        /// await so rebuilds during the delete see it, and undone on failure.
        /// </summary>
        private async void DeleteUpload(InventoryItemDto item)
        {
            int shift = 0;
            for (int i = 0; i < _selectedSubslot && i < _activeCells.Count; i++)
            {
                (Slot slot, int index) = _activeCells[i];
                IReadOnlyList<string> slotIds = _equipmentStore.GetEquipped(SlotRegistry.Kebab(slot));
                if (index < slotIds.Count && slotIds[index] == item.id)
                {
                    shift++;
                }
            }
            _selectedSubslot -= shift;
            Result<bool> result = await _deleteUploadedItem.ExecuteAsync(item.id);
            if (!result.IsSuccess)
            {
                _selectedSubslot += shift;
                _logger.LogWarning($"[SceneBuilder] Delete failed for '{item.id}': {result.Error}");
            }
        }

        /// <summary>
        /// Opens the note modal at once and fills its workflow tags in the background, without
        /// awaiting. On submit a non-empty note is saved first, then changed flags. A failure keeps
        /// the modal open with the error, and success closes it after 900 ms.
        /// </summary>
        private void OnItemAddNoteRequested(InventoryItemDto item)
        {
            if (item == null || string.IsNullOrEmpty(item.id))
            {
                return;
            }
            if (item.is_local_upload)
            {
                _logger.Log($"[SceneBuilder] Ignoring add-note on local upload '{item.id}'.");
                return;
            }

            var modal = new AddNoteModal(item.name);
            _view.Add(modal);
            LoadWorkflowTagsAsync(item.id, modal);
            modal.Submitted += async submission =>
            {
                if (!string.IsNullOrEmpty(submission.Note))
                {
                    Result<bool> note = await _appendItemNote.ExecuteAsync(item.id, submission.Note);
                    if (!note.IsSuccess)
                    {
                        _logger.LogWarning($"[SceneBuilder] Add note failed for '{item.id}': {note.Error}");
                        modal.ShowError(note.Error);
                        return;
                    }
                }
                if (submission.FlagsChanged)
                {
                    Result<bool> flags = await _setWorkflowFlags.ExecuteAsync(item.id, submission.FlagIds);
                    if (!flags.IsSuccess)
                    {
                        _logger.LogWarning($"[SceneBuilder] Set workflow tags failed for '{item.id}': {flags.Error}");
                        modal.ShowError(flags.Error);
                        return;
                    }
                }
                modal.ShowSuccess("Saved.");
                modal.schedule.Execute(() => modal.RemoveFromHierarchy()).StartingIn(900);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
        }

        /// <summary>
        /// On failure the modal is told tags are unavailable. Otherwise the ids of the item's
        /// current flags are passed as the preselection.
        /// </summary>
        private async Task LoadWorkflowTagsAsync(string itemId, AddNoteModal modal)
        {
            Result<WorkflowTagsView> result = await _loadWorkflowTags.ExecuteAsync(itemId);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[SceneBuilder] Load workflow tags failed for '{itemId}': {result.Error}");
                modal.SetTagsUnavailable();
                return;
            }
            var selected = new List<int>();
            foreach (WorkflowFlagDto flag in result.Value.Current)
            {
                selected.Add(flag.id);
            }
            modal.SetWorkflowTags(result.Value.Catalog, selected);
        }

        /// <summary>
        /// A null query is stored as empty, so the listing never receives null.
        /// </summary>
        private void OnSearchChanged(string query)
        {
            _searchQuery = query ?? string.Empty;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        private void OnSortToggled()
        {
            _sortDescending = !_sortDescending;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        private void OnTagSelected(InventoryCategoryDto tag)
        {
            _selectedTag = tag;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        private void OnOtherSlotsToggled(bool show)
        {
            _showOtherSlots = show;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Replaces one axis of the chosen group and leaves the rest of the transform as stored.
        /// The axis enum value is cast to the component index. With linked scale all three axes
        /// take the value, for example 1.2 gives (1.2, 1.2, 1.2). Other modes, such as HideHair,
        /// write the transform back unchanged.
        /// </summary>
        private void OnAxisValueChanged(SbTransformMode mode, SbAxis axis, float value)
        {
            if (_selectedSubslot < 0 || _selectedSubslot >= _activeCells.Count)
            {
                return;
            }
            (Slot slot, int index) = _activeCells[_selectedSubslot];
            string slotKey = SlotRegistry.Kebab(slot);
            TransformDelta existing = _equipmentStore.GetTransform(slotKey, index);
            int i = (int)axis;
            TransformDelta next;
            switch (mode)
            {
                case SbTransformMode.Position:
                    next = new TransformDelta(existing.PositionPercent.With(i, value), existing.RotationDegrees, existing.ScaleFactor, existing.ShoulderPercent);
                    break;
                case SbTransformMode.Rotate:
                    next = new TransformDelta(existing.PositionPercent, existing.RotationDegrees.With(i, value), existing.ScaleFactor, existing.ShoulderPercent);
                    break;
                case SbTransformMode.Scale:
                    AxisVec3 scaleValue = _scaleLinked ? new AxisVec3(value, value, value) : existing.ScaleFactor.With(i, value);
                    next = new TransformDelta(existing.PositionPercent, existing.RotationDegrees, scaleValue, existing.ShoulderPercent);
                    break;
                case SbTransformMode.Shoulders:
                    next = new TransformDelta(existing.PositionPercent, existing.RotationDegrees, existing.ScaleFactor, existing.ShoulderPercent.With(i, value));
                    break;
                default:
                    next = existing;
                    break;
            }
            _setSubslotTransform.Execute(slotKey, index, next);
        }

        /// <summary>
        /// Affects only later scale changes, so no rebuild is needed.
        /// </summary>
        private void OnScaleLinkToggled(bool linked)
        {
            _scaleLinked = linked;
        }

        /// <summary>
        /// Like the other hair handlers, this edits the effective settings (stored values merged
        /// with item info) and writes a complete settings object back.
        /// </summary>
        private void OnHairOccluderToggled(bool on)
        {
            ChangeHairOccluder(current => new HairOccluderSettingsDto
            {
                IsOn = on,
                Shape = current.Shape,
                Excluded = current.Excluded
            });
        }

        /// <summary>
        /// Slider values on the 0–100 scale are divided back into fractions, for example 35 becomes
        /// 0.35, matching BuildHairState. Only the moved part receives a value and the others get
        /// null.
        /// </summary>
        private void OnHairShapeChanged(SbHairShape part, float value)
        {
            ChangeHairOccluder(current => new HairOccluderSettingsDto
            {
                IsOn = current.IsOn,
                Shape = HairOccluderShape.With(current.Shape,
                    edge: part == SbHairShape.Edge ? value / 100f : null,
                    radius: part == SbHairShape.Radius ? value / 100f : null,
                    tilt: part == SbHairShape.Tilt ? value : null,
                    head: part == SbHairShape.Head ? value / 100f : null,
                    lift: part == SbHairShape.Lift ? value : null,
                    height: part == SbHairShape.Height ? value / 100f : null),
                Excluded = current.Excluded
            });
        }

        /// <summary>
        /// Removing before adding keeps each part id in the excluded list at most once, whatever
        /// the previous state.
        /// </summary>
        private void OnHairPartToggled(string partId, bool included)
        {
            ChangeHairOccluder(current =>
            {
                List<string> excluded = new List<string>(current.Excluded);
                excluded.Remove(partId);
                if (!included)
                {
                    excluded.Add(partId);
                }
                return new HairOccluderSettingsDto
                {
                    IsOn = current.IsOn,
                    Shape = current.Shape,
                    Excluded = excluded
                };
            });
        }

        /// <summary>
        /// Records the cell and the item in it, so BuildState drops the tint if either changes.
        /// Turning it off, or asking with no selected cell, just clears it.
        /// </summary>
        private void OnHairRegionToggled(bool show)
        {
            _hairRegionCell = null;
            if (show && _selectedSubslot >= 0 && _selectedSubslot < _activeCells.Count)
            {
                (Slot slot, int index) = _activeCells[_selectedSubslot];
                string slotKey = SlotRegistry.Kebab(slot);
                _hairRegionCell = (slotKey, index, ItemIdAt(slotKey, index));
            }
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Does nothing for the add cell, items without occluder info and on-body items, matching
        /// the CanToggle rule in BuildHairState.
        /// </summary>
        private void ChangeHairOccluder(Func<HairOccluderSettingsDto, HairOccluderSettingsDto> change)
        {
            if (_selectedSubslot < 0 || _selectedSubslot >= _activeCells.Count)
            {
                return;
            }
            (Slot slot, int index) = _activeCells[_selectedSubslot];
            string slotKey = SlotRegistry.Kebab(slot);
            HairOccluderInfoDto info = _gearMounter.GetHairOccluder(slotKey, index);
            if (info == null || info.OnBody)
            {
                return;
            }
            HairOccluderSettingsDto effective = HairOccluderSettings.Effective(
                _equipmentStore.GetHairOccluder(slotKey, index), info);
            _setSubslotHairOccluder.Execute(slotKey, index, change(effective));
        }

        /// <summary>
        /// Only the selection changes here. The rebuild fetches colour values for the new index.
        /// </summary>
        private void OnColorableSelected(int colorIndex)
        {
            if (colorIndex < 0 || colorIndex >= _state.Colorables.Count)
            {
                return;
            }
            _selectedColorable = colorIndex;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Both the cell and the colour index are range-checked against the last built state before
        /// writing.
        /// </summary>
        private void OnColorChanged(int colorIndex, Rgba color)
        {
            if (_selectedSubslot < 0 || _selectedSubslot >= _activeCells.Count)
            {
                return;
            }
            if (colorIndex < 0 || colorIndex >= _state.Colorables.Count)
            {
                return;
            }
            (Slot slot, int index) = _activeCells[_selectedSubslot];
            _setSubslotColor.Execute(SlotRegistry.Kebab(slot), index, colorIndex, color);
        }

        /// <summary>
        /// When a cell before the selection is removed, the selection moves back one so it stays on
        /// the same item. Example: selected 3, remove 1, new selection 2. Removing the selected
        /// cell leaves the index on the next item, or BuildState clamps it.
        /// </summary>
        private void OnSubslotUnequipRequested(int index)
        {
            if (index < 0 || index >= _activeCells.Count)
            {
                return;
            }
            (Slot slot, int i) = _activeCells[index];
            if (_selectedSubslot > index)
            {
                _selectedSubslot--;
            }
            _unequipItem.Execute(SlotRegistry.Kebab(slot), i);
        }

        /// <summary>
        /// Clears the hair region tint and re-renders before any save dialog opens, so the tint is
        /// hidden first. Campaign builds go to the campaign save flow and all other builds to the
        /// scene save modal.
        /// </summary>
        private void OnSaveRequested()
        {
            if (_hairRegionCell != null)
            {
                _hairRegionCell = null;
                _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
                RenderState();
            }

            if (_campaignBuild.Active)
            {
                OpenCampaignSaveModal();
                return;
            }

            OpenSaveModal();
        }

        /// <summary>
        /// Stage sets show only the Location and Environment tabs, and characters only Person and
        /// Equipment. The PostFX tab is hidden in both. The navigation guard makes leaving prompt
        /// first. Selection and search reset before the first build of the campaign's starting tab.
        /// </summary>
        private void EnterCampaignMode()
        {
            bool stageSet = _campaignBuild.Kind == CampaignBuildKind.StageSet;
            _view.SetAspectTabsVisible(person: !stageSet, equipment: !stageSet, location: stageSet,
                environment: stageSet, postFx: false);
            _view.SetCampaignBuildTheme(true);
            _view.SetLibraryLabel(" - " + _campaignBuild.CampaignName);
            _navigationGuard.Set(PromptLeaveCampaignBuild);

            _selectedSubslot = 0;
            _selectedColorable = -1;
            _searchQuery = string.Empty;
            _lastSelectedSubslotBySlot.Clear();
            SlotAspect aspect = stageSet ? SlotAspect.Location : SlotAspect.Person;
            Slot primary = SlotRegistry.DefaultFor(aspect);
            _recordBuilderSelection.Execute(aspect, primary);
            _state = BuildState(aspect, primary, SbTransformMode.Position);
        }

        /// <summary>
        /// Asks for the save scope first, then opens the named save modal. afterSave lets the leave
        /// prompt continue its navigation instead of going to the campaign screen.
        /// </summary>
        private void OpenCampaignSaveModal(Action afterSave = null)
        {
            CampaignSaveScopePrompt.Run(_view, _languageStore, _campaignBuild,
                forEncounter => OpenCampaignSaveModal(forEncounter, afterSave));
        }

        /// <summary>
        /// New targets are titled by kind, encounter saves by encounter name, and others by target
        /// name. Encounter saves prefill an encounter version name built from target and encounter.
        /// </summary>
        private void OpenCampaignSaveModal(bool forEncounter, Action afterSave)
        {
            string title = _campaignBuild.IsNew
                ? _languageStore.Translate("Save - {0}", _languageStore.Translate(NewKindLabel(_campaignBuild.Kind)))
                : forEncounter
                    ? _languageStore.Translate("Save for {0}", _campaignBuild.EncounterName)
                    : _languageStore.Translate("Save - {0}", _campaignBuild.TargetName);
            string prefill = forEncounter
                ? CampaignStore.EncounterVersionName(_campaignBuild.TargetName, _campaignBuild.EncounterName)
                : _campaignBuild.TargetName;

            var modal = new CampaignSaveModal(_languageStore, _campaignBuild.CampaignName, title, prefill);
            // Saves, closes, then exits campaign mode before navigating, so the guard installed by
            // EnterCampaignMode is cleared and does not prompt again for this navigation.
            modal.Confirmed += name =>
            {
                SaveToCampaign(name, forEncounter);
                modal.RemoveFromHierarchy();
                ExitCampaignMode();
                if (afterSave != null)
                {
                    afterSave();
                }
                else
                {
                    _router.Show(ScreenId.Campaign, recordHistory: true);
                }
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private static string NewKindLabel(CampaignBuildKind kind)
        {
            switch (kind)
            {
                case CampaignBuildKind.StageSet:
                    return Localizable.Text("Stage Set");
                case CampaignBuildKind.PostFx:
                    return Localizable.Text("PostFX");
                default:
                    return Localizable.Text("Character");
            }
        }

        private string CampaignBuildTitle()
        {
            if (!string.IsNullOrWhiteSpace(_campaignBuild.TargetName))
            {
                return _campaignBuild.TargetName;
            }
            switch (_campaignBuild.Kind)
            {
                case CampaignBuildKind.StageSet:
                    return _languageStore.Translate("Unsaved Stage Set");
                case CampaignBuildKind.PostFx:
                    return _languageStore.Translate("Unsaved PostFX");
                default:
                    return _languageStore.Translate("Unsaved Character");
            }
        }

        /// <summary>
        /// The cover is captured first, scoped to the whole set or character. Stage sets store a
        /// Set snapshot with Location and Environment items, and characters a Character snapshot
        /// with Person and Equipment items. The encounter id is passed to both save variants.
        /// </summary>
        private void SaveToCampaign(string name, bool forEncounter)
        {
            bool stageSet = _campaignBuild.Kind == CampaignBuildKind.StageSet;
            string campaignId = _campaignBuild.CampaignId;
            string encounterId = _campaignBuild.EncounterId;
            string cover = CaptureCampaignCover(name, stageSet ? SlotAspect.Set : SlotAspect.Character);
            if (stageSet)
            {
                EquippableGroupDto stageOutfit = _sceneSnapshots.Build(name, id: null, SlotAspect.Set);
                List<CampaignItemDto> locationItems = CollectCampaignItems(SlotAspect.Location);
                List<CampaignItemDto> effectItems = CollectCampaignItems(SlotAspect.Environment);
                if (forEncounter)
                {
                    _campaignEdit.SaveStageSetForEncounter(campaignId, encounterId, _campaignBuild.TargetId,
                        name, cover, locationItems, effectItems, stageOutfit);
                }
                else
                {
                    _campaignEdit.SaveStageSet(campaignId, _campaignBuild.TargetId, name, cover,
                        locationItems, effectItems, stageOutfit, encounterId);
                }
                return;
            }
            EquippableGroupDto outfit = _sceneSnapshots.Build(name, id: null, SlotAspect.Character);
            List<CampaignItemDto> personItems = CollectCampaignItems(SlotAspect.Person);
            List<CampaignItemDto> equipmentItems = CollectCampaignItems(SlotAspect.Equipment);
            if (forEncounter)
            {
                _campaignEdit.SaveCharacterForEncounter(campaignId, encounterId, _campaignBuild.TargetId,
                    name, cover, personItems, equipmentItems, outfit);
            }
            else
            {
                _campaignEdit.SaveCharacter(campaignId, _campaignBuild.TargetId, name, cover, personItems, equipmentItems,
                    outfit, encounterId);
            }
        }

        /// <summary>
        /// Capture and store are both optional. A missing capture, an empty image or a missing
        /// store gives a null cover.
        /// </summary>
        private string CaptureCampaignCover(string name, SlotAspect scope)
        {
            byte[] png = _thumbnailCapture?.CapturePng(512, 512, scope);
            if (png == null || png.Length == 0)
            {
                return null;
            }
            return _thumbnailStore?.Save(png, name);
        }

        /// <summary>
        /// Equipped ids found in neither inventory store are left out of the campaign item list.
        /// </summary>
        private List<CampaignItemDto> CollectCampaignItems(SlotAspect family)
        {
            var items = new List<CampaignItemDto>();
            IReadOnlyList<Slot> slots = SlotRegistry.SlotsFor(family);
            foreach (Slot slot in slots)
            {
                IReadOnlyList<string> ids = _equipmentStore.GetEquipped(SlotRegistry.Kebab(slot));
                foreach (string id in ids)
                {
                    InventoryItemDto item = FindInventoryItem(id);
                    if (item != null)
                    {
                        items.Add(new CampaignItemDto { name = item.name, icon_url = item.icon_url, item_id = item.id });
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Restores all tabs, the normal theme and the library label, and ends the session and
        /// guard set up by EnterCampaignMode.
        /// </summary>
        private void ExitCampaignMode()
        {
            _campaignBuild.End();
            _navigationGuard.Clear();
            _view.SetAspectTabsVisible(person: true, equipment: true, location: true, environment: true, postFx: true);
            _view.SetCampaignBuildTheme(false);
            _view.SetLibraryLabel(" - " + _languageStore.Translate("Main Library"));
        }

        /// <summary>
        /// Prefills with the draft name, else the displayed title, and preselects the scope of an
        /// existing saved outfit. The shared saving flag ignores further confirms while a save runs
        /// and is reset on failure so the user can retry.
        /// </summary>
        private void OpenSaveModal(Action onSaved = null)
        {
            string prefill = _draftStore.SceneName ?? _state.CharacterName;
            SlotAspect? existingScope = OutfitLookup.CategoryOf(_outfitStore, _draftStore.SceneId);
            var modal = new SaveSceneModal(_languageStore, prefill, quickTitle: null, initialScope: existingScope.GetValueOrDefault());
            bool saving = false;
            async Task HandleConfirmed(string name, SlotAspect aspect, string overwriteId)
            {
                if (saving)
                {
                    return;
                }
                saving = true;
                Result<string> result = await SaveAsync(name, aspect, overwriteId);
                if (!result.IsSuccess)
                {
                    modal.ShowError(result.Error);
                    saving = false;
                    return;
                }
                modal.RemoveFromHierarchy();
                _loadOutfits.ExecuteAsync();
                onSaved?.Invoke();
            }

            modal.Confirmed += (name, aspect) =>
            {
                if (saving)
                {
                    return;
                }
                // The overwrite prompt passes the matching outfit, or null. A null match gives a
                // null overwrite id, which saves as new.
                SaveOverwritePrompt.Run(_view, _languageStore, _outfitStore, name, aspect,
                    match => _ = HandleConfirmed(name, aspect, match?.id),
                    modal, cancelled: null, draft: _draftStore);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void OnNewCharacterRequested()
        {
            // The prompt receives both OpenSaveModal, to save first, and the reset, so unsaved
            // work can be kept before starting over.
            NewScenePrompt.Run(_view, _languageStore, _draftStore, OpenSaveModal, ResetForNewCharacter);
        }

        /// <summary>
        /// Queued drops from before this screen opened are cleared. The poll then runs on the
        /// view's scheduler every 120 ms.
        /// </summary>
        private void StartWatchingFileDrops()
        {
            if (_fileDrop == null || !_fileDrop.IsSupported)
            {
                return;
            }
            _fileDrop.Clear();
            _dropPoll = _view.schedule.Execute(PollFileDrops).Every(DropPollMilliseconds);
        }

        /// <summary>
        /// Handles at most one drop per tick. Clear then discards anything else queued in the same
        /// interval.
        /// </summary>
        private void PollFileDrops()
        {
            if (!_fileDrop.TryDequeueDrop(out FileDropDto drop) || drop == null)
            {
                return;
            }
            _fileDrop.Clear();
            OnFileDropped(drop);
        }

        /// <summary>
        /// While the import modal is open, a drop anywhere starts an import. Otherwise only drops
        /// landing on the import button count, and they pass through the unsaved-changes prompt
        /// first.
        /// </summary>
        private void OnFileDropped(FileDropDto drop)
        {
            if (_importModal != null)
            {
                _ = ImportAsync(drop.path);
                return;
            }
            if (!_view.IsImportButtonAt(drop.x, drop.y))
            {
                return;
            }
            _logger.Log($"[SceneBuilder] Outfit file dropped on the import button: '{drop.path}'.");
            PromptDiscardForImport(() => BeginImportOfDroppedFile(drop.path));
        }

        private void OnImportRequested()
        {
            PromptDiscardForImport(() => OpenImportModal());
        }

        /// <summary>
        /// Ignored while a prompt or an import is in progress. A clean draft proceeds straight
        /// away, and a dirty one asks before discarding.
        /// </summary>
        private void PromptDiscardForImport(Action proceed)
        {
            if (_importPromptOpen || _importing)
            {
                return;
            }
            if (!_draftStore.IsDirty)
            {
                proceed();
                return;
            }
            var confirm = new ConfirmModal(
                _languageStore.Translate("You have unsaved changes. Importing will discard them — continue?"),
                _languageStore.Translate("Import Anyway"),
                _languageStore.Translate("Cancel"));
            _importPromptOpen = true;
            confirm.Confirmed += () =>
            {
                _importPromptOpen = false;
                confirm.RemoveFromHierarchy();
                proceed();
            };
            confirm.Cancelled += () =>
            {
                _importPromptOpen = false;
                confirm.RemoveFromHierarchy();
            };
            _view.Add(confirm);
        }

        /// <summary>
        /// Returns the modal so a dropped-file import can mark it busy straight away.
        /// </summary>
        private ImportOutfitModal OpenImportModal()
        {
            var modal = new ImportOutfitModal(_languageStore,
                _fileDrop != null && _fileDrop.IsSupported);
            modal.Cancelled += CloseImportModal;
            modal.BrowseRequested += () => BrowseAndImportAsync();
            _importModal = modal;
            _view.Add(modal);
            return modal;
        }

        private void BeginImportOfDroppedFile(string path)
        {
            OpenImportModal().SetBusy(true);
            _ = ImportAsync(path);
        }

        private void CloseImportModal()
        {
            _importModal?.RemoveFromHierarchy();
            _importModal = null;
        }

        /// <summary>
        /// Only zip files are offered. An empty path from the picker counts as cancelled.
        /// </summary>
        private async Task BrowseAndImportAsync()
        {
            if (_importing)
            {
                return;
            }
            string path = await _fileBrowser.OpenSingleFileAsync(
                _languageStore.Translate("Import Outfit"),
                new[] { "zip" });
            if (string.IsNullOrEmpty(path))
            {
                _logger.Log("[SceneBuilder] Import cancelled at the file picker.");
                return;
            }
            await ImportAsync(path);
        }

        /// <summary>
        /// _importing is cleared right after the await, before the UI updates. A failure keeps the
        /// modal open with the translated error. Success closes it and resets selection for the
        /// imported scene.
        /// </summary>
        private async Task ImportAsync(string path)
        {
            if (_importing)
            {
                return;
            }
            _importing = true;
            _importModal?.SetBusy(true);

            Result<string> result = await _importOutfitArchive.ExecuteAsync(path);
            _importing = false;

            if (!result.IsSuccess)
            {
                _importModal?.SetBusy(false);
                _importModal?.ShowError(_languageStore.Translate(result.Error));
                return;
            }
            CloseImportModal();
            AdoptImportedScene();
        }

        /// <summary>
        /// Keeps the current tab but resets selection, colour selection, search and remembered
        /// cells, since the imported scene replaced what was equipped.
        /// </summary>
        private void AdoptImportedScene()
        {
            _selectedSubslot = 0;
            _selectedColorable = -1;
            _searchQuery = string.Empty;
            _lastSelectedSubslotBySlot.Clear();
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Resets the character and post effects through their use cases, then resets selection and
        /// returns to the Person aspect's default slot.
        /// </summary>
        private void ResetForNewCharacter()
        {
            _startNewCharacter.Execute();
            _resetPostEffects.Execute();
            _selectedSubslot = 0;
            _selectedColorable = -1;
            _searchQuery = string.Empty;
            _lastSelectedSubslotBySlot.Clear();
            Slot primary = SlotRegistry.DefaultFor(SlotAspect.Person);
            _state = BuildState(SlotAspect.Person, primary, SbTransformMode.Position);
            RenderState();
        }

        /// <summary>
        /// Renames the draft only when this save links to it or no draft id exists. The rebuild
        /// shows the new name before capture. The thumbnail is 512×512 and scoped to the save
        /// aspect, and empty saves are not allowed.
        /// </summary>
        private async Task<Result<string>> SaveAsync(string name, SlotAspect aspect, string overwriteId = null)
        {
            bool linksDraft = OutfitLookup.SaveLinksDraft(_outfitStore, _draftStore.SceneId, aspect);
            if (linksDraft || _draftStore.SceneId == null)
            {
                _setDraftName.Execute(name);
                _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
                RenderState();
            }

            byte[] thumbnailPng = _thumbnailCapture?.CapturePng(512, 512, aspect);
            Result<string> result = await _saveScene.ExecuteAsync(name, thumbnailPng, overwriteId, aspect,
                linkDraft: linksDraft, allowEmpty: false);
            LogSaveResult(result, $"Saved '{name}' as {aspect}", "Save");
            return result;
        }

        /// <summary>
        /// Writes the success or failure line to the log and returns whether the result succeeded.
        /// </summary>
        private bool LogSaveResult(Result<string> result, string successMessage, string action)
        {
            if (result.IsSuccess)
            {
                _logger.Log($"[SceneBuilder] {successMessage} ({result.Value}).");
                return true;
            }
            _logger.LogWarning($"[SceneBuilder] {action} failed: {result.Error}");
            return false;
        }

        /// <summary>
        /// Captures 1920×1080 of the whole scene and names the file from local time, for example
        /// scene-screenshot-20240131-154500.png. An empty path from the save dialog counts as
        /// cancelled.
        /// </summary>
        private async void OnScreenshotRequested()
        {
            byte[] png = _thumbnailCapture?.CapturePng(1920, 1080, SlotAspect.All);
            if (png == null)
            {
                _logger.LogWarning("[SceneBuilder] Screenshot failed: no capture available.");
                return;
            }
            string defaultName = $"scene-screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            string saved = await _fileBrowser.SaveFileAsync(
                _languageStore.Translate("Save Screenshot"), defaultName, "png", png);
            if (string.IsNullOrEmpty(saved))
            {
                _logger.Log("[SceneBuilder] Screenshot cancelled.");
                return;
            }
            _logger.Log($"[SceneBuilder] Screenshot saved to '{saved}'.");
        }

        private void OnPostEffectsRequested()
        {
            _logger.Log("[SceneBuilder] Post Effects — routing to PostEffectsBuilder.");
            _router.Show(ScreenId.PostEffectsBuilder, recordHistory: true);
        }

        private void OnBackRequested()
        {
            _backNavigator.GoBack();
        }

        /// <summary>
        /// Runs when navigation away is attempted in campaign mode, with navigate resuming it. Save
        /// opens the campaign save flow with navigate as its follow-up. Discard exits campaign mode
        /// and navigates at once.
        /// </summary>
        private void PromptLeaveCampaignBuild(Action navigate)
        {
            string message;
            switch (_campaignBuild.Kind)
            {
                case CampaignBuildKind.StageSet:
                    message = _languageStore.Translate("Would you like to save your Stage Set before leaving?");
                    break;
                case CampaignBuildKind.PostFx:
                    message = _languageStore.Translate("Would you like to save your PostFX before leaving?");
                    break;
                default:
                    message = _languageStore.Translate("Would you like to save your Character before leaving?");
                    break;
            }
            var confirm = new ConfirmModal(message, _languageStore.Translate("Save"), _languageStore.Translate("Discard"), campaignStyle: true);
            confirm.Confirmed += () =>
            {
                confirm.RemoveFromHierarchy();
                OpenCampaignSaveModal(navigate);
            };
            confirm.Cancelled += () =>
            {
                confirm.RemoveFromHierarchy();
                ExitCampaignMode();
                navigate();
            };
            _view.Add(confirm);
        }

        /// <summary>
        /// The picker offers only the kinds currently switched on, and a picked file of a
        /// switched-off kind gets the failure prompt. The index replaces the selected cell only if
        /// it lies in the active tab's primary slot, otherwise it appends, and a full slot ignores
        /// the upload.
        /// </summary>
        private async void OnUploadRequested()
        {
            string path = await _fileBrowser.OpenSingleFileOfKindsAsync(UploadTitle(), UploadKinds());
            if (string.IsNullOrEmpty(path))
            {
                _logger.Log("[SceneBuilder] Upload cancelled.");
                return;
            }
            if (IsSwitchedOff(UploadFormats.KindOf(path)))
            {
                ShowUploadFailed(path);
                return;
            }

            Slot slot = _state.ActiveSlot;
            string slotKey = SlotRegistry.Kebab(slot);
            IReadOnlyList<string> equipped = _equipmentStore.GetEquipped(slotKey);
            int index = _selectedSubslot < _activeCells.Count && _activeCells[_selectedSubslot].Slot == slot
                ? _activeCells[_selectedSubslot].Index
                : equipped.Count;
            if (index >= equipped.Count && equipped.Count >= SlotRegistry.MaxSubslots)
            {
                _logger.Log($"[SceneBuilder] Slot '{slotKey}' at cap ({SlotRegistry.MaxSubslots}); ignoring upload.");
                return;
            }

            // Models go through the model upload presenter, which later raises Created to select
            // the new cell. Only a failure to open is reported here.
            if (UploadFormats.KindOf(path) == UploadKind.Model)
            {
                bool opened = await _modelUpload.OpenAsync(slotKey, index, path);
                if (!opened)
                {
                    ShowUploadFailed(path);
                }
                return;
            }

            _pendingSelectCell = (slot, index);
            // The id is "upload-" plus a GUID in the N format, 32 hex digits without hyphens. The
            // name is the file name without its extension.
            string itemId = $"upload-{Guid.NewGuid():N}";
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            _logger.Log($"[SceneBuilder] Upload '{name}' → slot '{slotKey}'[{index}]");
            Result<bool> result = await _uploadGearItem.ExecuteAsync(slotKey, index, itemId, path);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[SceneBuilder] Upload failed: {result.Error}");
                ShowUploadFailed(path);
            }
        }

        /// <summary>
        /// Images are never switched off. Videos and models depend on their experimental features.
        /// </summary>
        private bool IsSwitchedOff(UploadKind kind)
        {
            switch (kind)
            {
                case UploadKind.Video:
                    return !_setExperimentalFeatures.IsOn(ExperimentalFeature.VideoUploads);
                case UploadKind.Model:
                    return !_setExperimentalFeatures.IsOn(ExperimentalFeature.ModelUploads);
                default:
                    return false;
            }
        }

        private string UploadTitle()
        {
            bool video = !IsSwitchedOff(UploadKind.Video);
            bool model = !IsSwitchedOff(UploadKind.Model);
            if (video && model)
            {
                return _languageStore.Translate("Upload Image, Video, or 3D Model");
            }
            if (video)
            {
                return _languageStore.Translate("Upload Image or Video");
            }
            if (model)
            {
                return _languageStore.Translate("Upload Image or 3D Model");
            }
            return _languageStore.Translate("Upload Image");
        }

        /// <summary>
        /// Images are always listed. An "All" entry combining every listed extension is placed
        /// first only when more than one kind is offered.
        /// </summary>
        private IReadOnlyList<FileKindDto> UploadKinds()
        {
            var kinds = new List<FileKindDto>
            {
                new FileKindDto { Name = _languageStore.Translate("Images"), Extensions = UploadFormats.Images }
            };
            if (!IsSwitchedOff(UploadKind.Video))
            {
                kinds.Add(new FileKindDto { Name = _languageStore.Translate("Videos"), Extensions = UploadFormats.Videos });
            }
            if (!IsSwitchedOff(UploadKind.Model))
            {
                kinds.Add(new FileKindDto { Name = _languageStore.Translate("3D Models"), Extensions = UploadFormats.Models });
            }
            if (kinds.Count > 1)
            {
                kinds.Insert(0, new FileKindDto
                {
                    Name = _languageStore.Translate("All"),
                    Extensions = kinds.SelectMany(kind => kind.Extensions).ToList()
                });
            }
            return kinds;
        }

        /// <summary>
        /// A slot key that does not parse leaves selection unchanged but still triggers a rebuild.
        /// </summary>
        private void OnModelItemCreated(string slotKey, int index)
        {
            if (SlotRegistry.FromKebab(slotKey) is Slot slot)
            {
                _pendingSelectCell = (slot, index);
            }
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// The switched-off cases are matched first through their when guards, so a switched-off
        /// kind gets the settings hint instead of the format advice. Choose Another reopens the
        /// upload picker.
        /// </summary>
        private void ShowUploadFailed(string path)
        {
            string name = System.IO.Path.GetFileName(path);
            UploadKind kind = UploadFormats.KindOf(path);
            string message;
            switch (kind)
            {
                case UploadKind.Video when IsSwitchedOff(kind):
                    message = _languageStore.Translate("“{0}” couldn't be uploaded. Video Uploads are switched off, in Settings ▸ AR Settings.", name);
                    break;
                case UploadKind.Model when IsSwitchedOff(kind):
                    message = _languageStore.Translate("“{0}” couldn't be uploaded. 3D Uploads are switched off, in Settings ▸ AR Settings.", name);
                    break;
                case UploadKind.Video:
                    message = _languageStore.Translate("“{0}” couldn't be uploaded. Videos need to be H.264 (MP4, M4V or MOV) or VP8 (WebM).", name);
                    break;
                case UploadKind.Model:
                    message = _languageStore.Translate("“{0}” couldn't be uploaded. Models need to be FBX (2011 or later), glTF or GLB, with the files they use beside them.", name);
                    break;
                default:
                    message = _languageStore.Translate("“{0}” couldn't be uploaded.", name);
                    break;
            }
            var prompt = new ConfirmModal(message,
                _languageStore.Translate("Choose Another"), _languageStore.Translate("Cancel"));
            prompt.Confirmed += () =>
            {
                prompt.RemoveFromHierarchy();
                OnUploadRequested();
            };
            prompt.Cancelled += () => prompt.RemoveFromHierarchy();
            _view.Add(prompt);
        }

        /// <summary>
        /// Reverts unsaved live edits and hides the hair tint while the mounter is still in use,
        /// then removes every subscription and stops the drop poll. Campaign mode is exited if
        /// still active, so the guard and theme do not outlive this screen.
        /// </summary>
        public void Dispose()
        {
            EndEditSession(revert: true);
            _hairRegionCell = null;
            SyncHairRegion();

            _modelUpload.Created -= OnModelItemCreated;
            _modelUpload.Dispose();

            _view.AspectSelected -= OnAspectSelected;
            _view.SlotSelected -= OnSlotSelected;
            _view.TransformModeSelected -= OnTransformModeSelected;
            _view.ItemSelected -= OnItemSelected;
            _view.ItemPublishToggleRequested -= OnItemPublishToggleRequested;
            _view.ItemAddNoteRequested -= OnItemAddNoteRequested;
            _view.ItemDeleteRequested -= OnItemDeleteRequested;
            _view.TransformToggleRequested -= OnTransformToggleRequested;
            _view.SearchChanged -= OnSearchChanged;
            _view.SortToggled -= OnSortToggled;
            _view.TagSelected -= OnTagSelected;
            _view.OtherSlotsToggled -= OnOtherSlotsToggled;
            _view.SubslotSelected -= OnSubslotSelected;
            _view.SubslotUnequipRequested -= OnSubslotUnequipRequested;
            _view.AxisValueChanged -= OnAxisValueChanged;
            _view.ScaleLinkToggled -= OnScaleLinkToggled;
            _view.ColorableSelected -= OnColorableSelected;
            _view.ColorableNameChanged -= OnColorableNameChanged;
            _view.ColorChanged -= OnColorChanged;
            _view.HairOccluderToggled -= OnHairOccluderToggled;
            _view.HairShapeChanged -= OnHairShapeChanged;
            _view.HairPartToggled -= OnHairPartToggled;
            _view.HairRegionToggled -= OnHairRegionToggled;
            _view.SaveRequested -= OnSaveRequested;
            _view.ImportRequested -= OnImportRequested;
            _view.ScreenshotRequested -= OnScreenshotRequested;
            _view.NewCharacterRequested -= OnNewCharacterRequested;
            _view.UploadRequested -= OnUploadRequested;
            _view.PostEffectsRequested -= OnPostEffectsRequested;
            _view.BackRequested -= OnBackRequested;
            _view.PaperDollToggled -= OnPaperDollToggled;
            _view.PaperDollItemSelected -= OnPaperDollItemSelected;
            _view.PaperDollItemDeleteRequested -= OnPaperDollItemDeleteRequested;
            _inventoryStore.Changed -= OnInventoryChanged;
            _userContentStore.Changed -= OnInventoryChanged;
            _equipmentStore.Changed -= OnEquipmentChanged;
            _postEffectsStore.Changed -= OnPostEffectsChanged;
            _sessionStore.Changed -= OnSessionChanged;
            _editModeStore.Changed -= OnEditModeChanged;
            _dropPoll?.Pause();
            _dropPoll = null;
            _importModal = null;

            if (_campaignBuild.Active)
            {
                ExitCampaignMode();
            }
        }
    }
}
