using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.Core.Settings;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;
using Rgba = VelvoVo.ZenneLor.Contracts.Equipment.Rgba;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// Owns one view and subscribes to it and to six stores in its constructor, so it must be
    /// disposed to detach those handlers, pause the drop poll and end any live edit or campaign
    /// build it still holds.
    /// </summary>
    public sealed class SceneBuilderPresenter : IDisposable
    {
        /// <summary>
        /// Interval in milliseconds between checks of the file-drop queue, passed to Every in
        /// StartWatchingFileDrops; at 120 ms the queue is checked about eight times a second.
        /// </summary>
        private const long DropPollMilliseconds = 120;
        /// <summary>
        /// Cap per member slot key, compared against GetEquipped counts in CanEquipMore,
        /// OnItemSelected and OnUploadRequested. A category with several member slots can hold more
        /// than five items in total, because CanEquipMore stays true while any single member is
        /// still under five.
        /// </summary>
        private const int MaxItemsPerSlot = 5;

        private readonly SceneBuilderView _view;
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
        private readonly UploadGearItemUseCase _uploadGearItem;
        private readonly SetItemFlagsUseCase _setItemFlags;
        private readonly AppendItemNoteUseCase _appendItemNote;
        private readonly LoadItemWorkflowTagsUseCase _loadWorkflowTags;
        private readonly SetItemWorkflowFlagsUseCase _setWorkflowFlags;
        private readonly SaveItemTransformUseCase _saveItemTransform;
        private readonly SetColorableNamesUseCase _setColorableNames;
        /// <summary>
        /// Pending colorable display-name edits keyed by RawName, valid only for the cell named by
        /// _colorEditsKey and _colorEditsIndex. BuildState clears them when the selected cell
        /// changes, and the admin save sends the whole dictionary to _setColorableNames when
        /// _colorNamesDirty is set.
        /// </summary>
        private readonly Dictionary<string, string> _colorNameEdits = new Dictionary<string, string>();
        /// <summary>
        /// Starts at -1 so the very first BuildState sees a different cell and initialises the key,
        /// index and dirty flag together.
        /// </summary>
        private int _colorEditsIndex = -1;
        private bool _colorNamesDirty;
        private string _colorEditsKey;
        private readonly SaveItemDetailsUseCase _saveItemDetails;
        /// <summary>
        /// Created lazily by EnsureAdminTransformPanel and added to the view once; after that it is
        /// only shown or hidden through style.display.
        /// </summary>
        private AdminTransformPanel _adminTransformPanel;
        /// <summary>
        /// Live edit session: the active flag marks an open session, key and index name the cell
        /// being edited, and the bundle, item id and original transform, name and description are
        /// captured when the session opens so that save and cancel can compare against or restore
        /// them. EndEditSession resets all of these fields together.
        /// </summary>
        private bool _liveEditActive;
        private string _liveEditKey;
        private int _liveEditIndex = -1;
        private InventoryAssetBundleDto _liveEditBundle;
        private string _liveEditItemId;
        private TransformOverride? _liveEditOriginal;
        private string _liveEditOriginalName;
        private string _liveEditOriginalDesc;
        /// <summary>
        /// Set once the panel has pushed a transform into the scene; EndEditSession reverts the
        /// scene only when this is true.
        /// </summary>
        private bool _liveEditDirty;
        /// <summary>
        /// The user's open or closed toggle, kept apart from eligibility; SyncTransformEditor
        /// forces it back to false whenever the selection is not an editable item.
        /// </summary>
        private bool _transformPanelOpen;
        /// <summary>
        /// Repeating scheduler item that copies the scene's live transform into the panel every 66
        /// ms; created once, then paused and resumed rather than recreated.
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
        private readonly Core.PostEffects.ResetPostEffectsUseCase _resetPostEffects;
        private readonly Core.PostEffects.PostEffectsStore _postEffectsStore;
        private readonly UserContentStore _userContentStore;
        private readonly Core.Outfits.OutfitStore _outfitStore;
        private readonly Core.Outfits.LoadOutfitsUseCase _loadOutfits;
        private readonly Core.Outfits.ImportOutfitArchiveUseCase _importOutfitArchive;
        private readonly IFileDropSource _fileDrop;
        /// <summary>
        /// Stays null when the drop source is missing or unsupported, since StartWatchingFileDrops
        /// returns before scheduling anything.
        /// </summary>
        private IVisualElementScheduledItem _dropPoll;
        private ImportOutfitModal _importModal;
        /// <summary>
        /// True while an archive import is awaited; ImportAsync, BrowseAndImportAsync and
        /// PromptDiscardForImport all return early while it is set, so a second import cannot start
        /// on top of the first.
        /// </summary>
        private bool _importing;
        /// <summary>
        /// Keeps a second discard prompt from stacking on one that is already open; both buttons of
        /// that prompt clear it.
        /// </summary>
        private bool _importPromptOpen;

        private readonly BuilderSelectionStore _builderSelectionStore;
        private readonly RecordBuilderSelectionUseCase _recordBuilderSelection;
        private readonly CampaignBuildSession _campaignBuild;
        private readonly Core.Campaign.CampaignEditUseCase _campaignEdit;
        private readonly Navigation.NavigationGuard _navigationGuard;
        private readonly Navigation.BackNavigator _backNavigator;
        /// <summary>
        /// Last built state; handlers read ActiveAspect, ActiveSlot and TransformMode from it to
        /// rebuild, and bounds checks use its Colorables and EquippedItems.
        /// </summary>
        private SceneBuilderViewState _state;
        /// <summary>
        /// A position in _activeCells, which runs across all member slots of the category, not a
        /// subslot index within one slot key. A value equal to _activeCells.Count means the empty
        /// add cell, which BuildState allows only while more can be equipped.
        /// </summary>
        private int _selectedSubslot;
        /// <summary>
        /// A real (member slot, subslot) target. The next BuildState searches _activeCells for it,
        /// turns it into a flat position and clears it; if the cell is not in the list at that
        /// moment, the target is dropped and _selectedSubslot keeps its previous value.
        /// </summary>
        private (Slot slot, int subslot)? _pendingSelectCell;

        /// <summary>
        /// Rebuilt by BuildEquippedItems on every BuildState, in member order and then subslot
        /// order, and kept parallel to EquippedItems: entry i is the cell whose item is
        /// EquippedItems[i].
        /// </summary>
        private readonly List<(Slot slot, int subslot)> _activeCells = new List<(Slot, int)>();
        /// <summary>
        /// When true the state carries the Everything list and empty slot labels; ActiveAspect and
        /// ActiveSlot stay untouched, so toggling it off returns to the same category.
        /// </summary>
        private bool _paperDollActive;
        /// <summary>
        /// Flat selection remembered per primary slot when leaving a category, so returning to it
        /// restores the same cell; cleared whenever the scene content is replaced.
        /// </summary>
        private readonly Dictionary<Slot, int> _lastSelectedSubslotBySlot = new Dictionary<Slot, int>();

        /// <summary>
        /// When true, a scale edit on any axis writes the same value to all three axes.
        /// </summary>
        private bool _scaleLinked = true;
        private int _selectedColorable = -1; // -1 = no selection.
        /// <summary>
        /// Echoed back to the view through SearchQuery and reset to empty whenever the scene
        /// content is replaced.
        /// </summary>
        private string _searchQuery = string.Empty;

        /// <summary>
        /// Order matters here: fields are assigned, the back navigator's captor is installed, the
        /// initial selection is chosen, state is built, handlers are attached, drop polling starts,
        /// campaign mode may replace the state, and only then is the first render issued and the
        /// two loads started.
        /// </summary>
        public SceneBuilderPresenter(
            SceneBuilderView view,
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
            UploadGearItemUseCase uploadGearItem,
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
            Core.PostEffects.ResetPostEffectsUseCase resetPostEffects,
            Core.PostEffects.PostEffectsStore postEffectsStore,
            UserContentStore userContentStore,
            Core.Outfits.OutfitStore outfitStore,
            Core.Outfits.LoadOutfitsUseCase loadOutfits,
            Core.Outfits.ImportOutfitArchiveUseCase importOutfitArchive,
            IFileDropSource fileDrop,
            BuilderSelectionStore builderSelectionStore,
            RecordBuilderSelectionUseCase recordBuilderSelection,
            CampaignBuildSession campaignBuild,
            Core.Campaign.CampaignEditUseCase campaignEdit,
            Navigation.NavigationGuard navigationGuard,
            Navigation.BackNavigator backNavigator,
            SlotAspect initialAspect = SlotAspect.GearItems,
            Slot? initialSlot = null,
            int? initialSubslot = null,
            bool showEverythingEquipped = false)
        {
            _view = view;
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
            // The lambda reads _state and _selectedSubslot when the navigator calls it, so it
            // reports the selection current at that moment rather than the one at construction.
            _backNavigator.SetCaptor(() => new Navigation.SelectionSnapshot
            {
                BuilderTarget = new Navigation.BuilderEntryIntent.SceneTarget
                {
                    Aspect = _state.ActiveAspect,
                    Slot = _state.ActiveSlot,
                    Subslot = _selectedSubslot,
                },
            });

            // initialSlot may be a member slot; PrimarySlotFor maps it to the category's primary
            // slot, which the state and the recorded selection use, while the pending cell keeps
            // the member slot because _activeCells stores member slots.
            var initialActiveSlot = initialSlot ?? SlotRegistry.DefaultFor(initialAspect);
            var initialPrimarySlot = SlotRegistry.PrimarySlotFor(initialAspect, initialActiveSlot);
            _recordBuilderSelection.Execute(initialAspect, initialPrimarySlot);
            // A target cell is only honoured when both slot and subslot are given; otherwise the
            // selection falls back to the default for the category.
            if (initialSlot.HasValue && initialSubslot.HasValue)
            {
                _pendingSelectCell = (initialSlot.Value, initialSubslot.Value);
            }
            else
            {
                // Defaults to the last equipped item of the category: with 3 items equipped it is
                // position 2, and with none it is 0.
                _selectedSubslot = DefaultSelectionFor(initialAspect, initialPrimarySlot);
            }
            _paperDollActive = showEverythingEquipped;

            // Must run after _paperDollActive and _pendingSelectCell are set, since BuildState
            // reads both.
            _state = BuildState(initialAspect, initialPrimarySlot, SbTransformMode.Position);

            _view.AspectSelected += OnAspectSelected;
            _view.SlotSelected += OnSlotSelected;
            _view.TransformModeSelected += OnTransformModeSelected;
            _view.ItemSelected += OnItemSelected;
            _view.ItemPublishToggleRequested += OnItemPublishToggleRequested;
            _view.ItemAddNoteRequested += OnItemAddNoteRequested;
            _view.ItemDeleteRequested += OnItemDeleteRequested;
            _view.TransformToggleRequested += OnTransformToggleRequested;
            _view.SearchChanged += OnSearchChanged;
            _view.SubslotSelected += OnSubslotSelected;
            _view.SubslotUnequipRequested += OnSubslotUnequipRequested;
            _view.AxisValueChanged += OnAxisValueChanged;
            _view.ScaleLinkToggled += OnScaleLinkToggled;
            _view.ColorableSelected += OnColorableSelected;
            _view.ColorableNameChanged += OnColorableNameChanged;
            _view.ColorChanged += OnColorChanged;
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

            StartWatchingFileDrops();

            // EnterCampaignMode rebuilds _state with its own aspect and slot, so the RenderState
            // below draws the campaign state rather than the one built above.
            if (_campaignBuild.Active) EnterCampaignMode();

            RenderState();
            // Neither load is awaited; the Changed handlers attached above are what rebuild and
            // render the screen once the stores change.
            _ = _loadInventory.ExecuteAsync();
            _ = _loadOutfits.ExecuteAsync();
        }

        /// <summary>
        /// Besides building the view state, this refills _activeCells, consumes _pendingSelectCell,
        /// clamps _selectedSubslot, drops color-name edits when the cell changes and normalises
        /// _selectedColorable. BuildEquippedItems must run first because the pending lookup and
        /// hasFilled both read _activeCells.
        /// </summary>
        private SceneBuilderViewState BuildState(SlotAspect aspect, Slot slot, SbTransformMode mode)
        {
            var equippedItems = BuildEquippedItems(aspect, slot);
            var canEquipMore = CanEquipMore(aspect, slot);

            if (_pendingSelectCell is var pending && pending.HasValue)
            {
                var (pSlot, pIdx) = pending.Value;
                // Linear search over the freshly built cells; the first match by member slot and
                // subslot becomes the flat selection.
                for (var i = 0; i < _activeCells.Count; i++)
                {
                    if (_activeCells[i].slot == pSlot && _activeCells[i].subslot == pIdx)
                    {
                        _selectedSubslot = i;
                        break;
                    }
                }
                _pendingSelectCell = null;
            }

            // Worked example: 3 items with room for more gives a maximum of 3, the add cell; 3
            // items at the cap gives 2. An empty category is clamped to 0.
            var subslotMax = canEquipMore ? equippedItems.Count : Math.Max(0, equippedItems.Count - 1);
            var selectedSubslot = Math.Clamp(_selectedSubslot, 0, subslotMax);
            _selectedSubslot = selectedSubslot;

            // False when the selection is the add cell or the category is empty; then the
            // transform is Identity and there are no colorables or color values.
            var hasFilled = selectedSubslot < _activeCells.Count;
            var selectedSlotKey = hasFilled ? SlotRegistry.Kebab(_activeCells[selectedSubslot].slot) : null;
            var selectedSubslotIndex = hasFilled ? _activeCells[selectedSubslot].subslot : 0;

            // Colour-name edits belong to one cell, so moving the selection to a different slot
            // key or subslot discards any unsaved edits.
            if (selectedSlotKey != _colorEditsKey || selectedSubslotIndex != _colorEditsIndex)
            {
                _colorNameEdits.Clear();
                _colorNamesDirty = false;
                _colorEditsKey = selectedSlotKey;
                _colorEditsIndex = selectedSubslotIndex;
            }

            var selectedTransform = hasFilled
                ? _equipmentStore.GetTransform(selectedSlotKey, selectedSubslotIndex)
                : TransformDelta.Identity;

            var colorables = hasFilled
                ? _gearMounter.GetColorables(selectedSlotKey, selectedSubslotIndex)
                : (IReadOnlyList<ColorableDescriptor>)Array.Empty<ColorableDescriptor>();
            var colorableValues = hasFilled
                ? BuildColorValues(selectedSlotKey, selectedSubslotIndex, colorables)
                : (IReadOnlyList<Rgba>)Array.Empty<Rgba>();
            // A pending edit keyed by RawName wins over the descriptor's DisplayName; a colorable
            // with a null RawName can never carry an edit.
            var colorableNames = new string[colorables.Count];
            for (var i = 0; i < colorables.Count; i++)
            {
                var key = colorables[i].RawName;
                colorableNames[i] = key != null && _colorNameEdits.TryGetValue(key, out var edited)
                    ? edited
                    : colorables[i].DisplayName;
            }

            // Empty resets to sentinel; out-of-range snaps to 0; in-range survives re-renders.
            if (colorables.Count == 0)
                _selectedColorable = -1;
            else if (_selectedColorable < 0 || _selectedColorable >= colorables.Count)
                _selectedColorable = 0;

            // In campaign mode the title comes from CampaignBuildTitle; otherwise it is the draft
            // scene name with its first letter upper-cased, or "Unsaved Scene" when the draft has
            // no name.
            return new SceneBuilderViewState
            {
                CharacterName = _campaignBuild.Active
                    ? CampaignBuildTitle()
                    : CapitalizeFirst(_draftStore.SceneName ?? "Unsaved Scene"),
                AspectLabel = _paperDollActive ? "Everything" : SlotRegistry.DisplayName(aspect) + ",",
                SlotLabel = _paperDollActive ? string.Empty : SlotRegistry.CategoryDisplayName(aspect, slot),
                ActiveAspect = aspect,
                ActiveSlot = slot,
                TransformMode = mode,
                Items = FilterItems(aspect, slot),
                SearchQuery = _searchQuery,
                EquippedItems = equippedItems,
                SelectedSubslot = selectedSubslot,
                CanEquipMore = canEquipMore,
                SelectedTransform = selectedTransform,
                Colorables = colorables,
                ColorableValues = colorableValues,
                ColorableNames = colorableNames,
                SelectedColorable = _selectedColorable,
                IsAdmin = _sessionStore.IsAdmin && _editModeStore.IsEnabled,
                // Only when an Item fills the selected Cell.
                ShowTransformToggle = _sessionStore.IsAdmin && _editModeStore.IsEnabled
                                      && hasFilled
                                      && selectedSubslot < equippedItems.Count
                                      && equippedItems[selectedSubslot] != null,
                ShowEverythingEquipped = _paperDollActive,
                AllEquippedItems = _paperDollActive ? BuildAllEquippedItems() : Array.Empty<EverythingEquippedEntry>(),
                FeatureCounts = FeatureBarCounts.From(_equipmentStore, _postEffectsStore),
                CategoryEquippedCounts = BuildCategoryEquippedCounts(aspect),
            };
        }

        /// <summary>
        /// One count per category of the aspect, keyed by the category's first member slot and
        /// counted over all of its members.
        /// </summary>
        private IReadOnlyDictionary<Slot, int> BuildCategoryEquippedCounts(SlotAspect aspect)
        {
            var counts = new Dictionary<Slot, int>();
            foreach (var members in SlotRegistry.CategoriesFor(aspect))
                counts[members[0]] = CategoryEquippedCount(aspect, members[0]);
            return counts;
        }

        /// <summary>
        /// Walks every PaperDoll slot and keeps each entry's real subslot, so picking an entry can
        /// target its exact cell; ids with no matching inventory item are skipped, which can leave
        /// gaps in the subslot numbers.
        /// </summary>
        private IReadOnlyList<EverythingEquippedEntry> BuildAllEquippedItems()
        {
            var entries = new List<EverythingEquippedEntry>();
            foreach (var slot in SlotRegistry.SlotsFor(SlotAspect.PaperDoll))
            {
                var slotKey = SlotRegistry.Kebab(slot);
                var equipped = _equipmentStore.GetEquipped(slotKey);
                for (var subslot = 0; subslot < equipped.Count; subslot++)
                {
                    var item = FindInventoryItem(equipped[subslot]);
                    if (item == null) continue;
                    entries.Add(new EverythingEquippedEntry { Item = item, Slot = slot, Subslot = subslot });
                }
            }
            return entries;
        }

        /// <summary>
        /// True as soon as any member slot is under MaxItemsPerSlot; a category with no members
        /// returns false.
        /// </summary>
        private bool CanEquipMore(SlotAspect aspect, Slot primarySlot)
        {
            foreach (var member in SlotRegistry.CategoryMembers(aspect, primarySlot))
            {
                if (_equipmentStore.GetEquipped(SlotRegistry.Kebab(member)).Count < MaxItemsPerSlot)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts over every member slot of the category, which is what DefaultSelectionFor and the
        /// per-category badges use.
        /// </summary>
        private int CategoryEquippedCount(SlotAspect aspect, Slot primarySlot)
        {
            return _equipmentStore.CountEquipped(SlotRegistry.CategoryMembers(aspect, primarySlot));
        }

        // Item has no single slot field — resolve via its InventoryItemSlot junction rows (wings match by name).
        private static Slot? ResolveItemSlot(InventoryItemDto item, IReadOnlyList<Slot> members)
        {
            // Uploads resolve through local_slot_key; catalog items take the first junction row
            // whose slot is in members, with a Weapon row on an item whose name contains "wing"
            // treated as Wings.
            if (item.is_local_upload) return ResolveUploadSlot(item, members);
            if (item.slots == null) return null;

            foreach (var link in item.slots)
            {
                var slot = SlotRegistry.FromDbId(link.slot_id);
                if (slot == Slot.Weapon && IsWingItem(item)) slot = Slot.Wings;
                if (slot.HasValue && MembersContain(members, slot.Value)) return slot;
            }
            return null;
        }

        // local_slot_key is the local analogue of the catalog's slot links.
        private static Slot? ResolveUploadSlot(InventoryItemDto item, IReadOnlyList<Slot> members)
        {
            // An upload with no slot key falls back to the first member of whichever category is
            // asked, and to null when that category has no members.
            if (string.IsNullOrEmpty(item.local_slot_key)) return members.Count > 0 ? members[0] : (Slot?)null;
            var slot = SlotRegistry.FromKebab(item.local_slot_key);
            return slot.HasValue && MembersContain(members, slot.Value) ? slot : null;
        }

        private static bool IsWingItem(InventoryItemDto item)
        {
            // Case-insensitive substring test, so a name such as "Bat Wings" matches; a null or
            // empty name never does.
            return !string.IsNullOrEmpty(item.name) && item.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool MembersContain(IReadOnlyList<Slot> members, Slot slot)
        {
            foreach (var m in members) if (m == slot) return true;
            return false;
        }

        private static string CapitalizeFirst(string value)
        {
            // Upper-cases only the first character with the current culture and leaves the rest as
            // is: "my scene" becomes "My scene"; null or empty comes back unchanged.
            return string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// For each colorable index uses the stored colour when one exists and is not null,
        /// otherwise the descriptor's default; with 3 colorables and 1 stored colour the result is
        /// stored[0], default[1], default[2].
        /// </summary>
        private IReadOnlyList<Rgba> BuildColorValues(
            string slotKey,
            int subslotIndex,
            IReadOnlyList<ColorableDescriptor> colorables)
        {
            if (colorables.Count == 0) return Array.Empty<Rgba>();
            var current = _equipmentStore.GetColors(slotKey, subslotIndex);
            var values = new Rgba[colorables.Count];
            for (var i = 0; i < colorables.Count; i++)
                values[i] = (i < current.Count ? current[i] : null) ?? colorables[i].DefaultColor;
            return values;
        }

        private int DefaultSelectionFor(SlotAspect aspect, Slot primarySlot)
        {
            var equipped = CategoryEquippedCount(aspect, primarySlot);
            return Math.Max(0, equipped - 1);
        }

        /// <summary>
        /// A remembered position for the primary slot wins; otherwise the last equipped item of the
        /// category is selected.
        /// </summary>
        private int ResolveSelectionFor(SlotAspect aspect, Slot primarySlot)
        {
            return _lastSelectedSubslotBySlot.TryGetValue(primarySlot, out var last)
                ? last
                : DefaultSelectionFor(aspect, primarySlot);
        }

        // Catalog and uploaded items whose own slot falls in the active category, grouped by member slot.
        private IReadOnlyList<InventoryItemDto> FilterItems(SlotAspect aspect, Slot primarySlot)
        {
            // The outer loop runs over members, so the result is grouped by member slot in
            // category order, with catalog items before uploads inside each group; each item
            // resolves to a single slot and so appears at most once.
            var members = SlotRegistry.CategoryMembers(aspect, primarySlot);
            var items = new List<InventoryItemDto>();
            foreach (var member in members)
            {
                foreach (var item in _inventoryStore.Items)
                    if (ResolveItemSlot(item, members) == member) items.Add(item);
                foreach (var item in _userContentStore.Items)
                    if (ResolveItemSlot(item, members) == member) items.Add(item);
            }
            return items;
        }

        // No catalog source — resolved straight from the equipment store and the backing InventoryItem rows.
        private IReadOnlyList<InventoryItemDto> BuildEquippedItems(SlotAspect aspect, Slot primarySlot)
        {
            // Cleared first so the cell list always describes only the category being built; any
            // entry added here gets its item at the same index in items.
            _activeCells.Clear();
            var items = new List<InventoryItemDto>();

            var members = SlotRegistry.CategoryMembers(aspect, primarySlot);
            foreach (var member in members)
            {
                var memberKey = SlotRegistry.Kebab(member);
                var equipped = _equipmentStore.GetEquipped(memberKey);
                for (var subslot = 0; subslot < equipped.Count; subslot++)
                {
                    _activeCells.Add((member, subslot));
                    // May add null when no inventory list holds the id yet; the null is kept so
                    // items and _activeCells stay parallel, and later code checks for it.
                    items.Add(FindInventoryItem(equipped[subslot]));
                }
            }

            return items;
        }

        // The active Item's id lives in the equipment store; the view model lives in whichever list has it.
        private InventoryItemDto FindInventoryItem(string id)
        {
            // Uploads are searched before the catalog, so an id present in both lists resolves to
            // the upload.
            if (id == null) return null;
            foreach (var item in _userContentStore.Items)
                if (item.id == id) return item;
            foreach (var item in _inventoryStore.Items)
                if (item.id == id) return item;
            return null;
        }

        /// <summary>
        /// Subscribed to both the inventory store and the user-content store; like the other
        /// Changed handlers below, it rebuilds from the current aspect, slot and mode and then
        /// renders.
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
        /// Renders first and then syncs the transform editor, because the sync reads the freshly
        /// built _state and _activeCells.
        /// </summary>
        private void RenderState()
        {
            _view.Render(_state);
            SyncTransformEditor();
        }

        /// <summary>
        /// Only flips the wish to see the panel; SyncTransformEditor decides whether it can
        /// actually be shown.
        /// </summary>
        private void OnTransformToggleRequested()
        {
            _transformPanelOpen = !_transformPanelOpen;
            SyncTransformEditor();
        }

        /// <summary>
        /// The editor is eligible only for an admin in edit mode whose selection is a filled cell
        /// with a live transform in the scene. An ineligible selection reverts and closes
        /// everything; a new target ends the old session with a revert; a closed panel hides and
        /// stops polling but keeps the session; an open panel creates the panel if needed and
        /// starts a session if none is active.
        /// </summary>
        private void SyncTransformEditor()
        {
            var idx = _state.SelectedSubslot;
            var eligible = _state.IsAdmin
                           && idx >= 0 && idx < _activeCells.Count
                           && idx < _state.EquippedItems.Count && _state.EquippedItems[idx] != null;

            string slotKey = null;
            var subslot = -1;
            TransformOverride? live = null;
            if (eligible)
            {
                var (slot, sub) = _activeCells[idx];
                slotKey = SlotRegistry.Kebab(slot);
                subslot = sub;
                live = _gearMounter.GetLiveTransform(slotKey, subslot);
                if (live == null) eligible = false;
            }

            if (!eligible)
            {
                // Session ended OR the selection moved off the current Item.
                // Revert + close purges any unsaved content edit for the prior item.
                EndEditSession(revert: true);
                _transformPanelOpen = false;
                if (_adminTransformPanel != null)
                    _adminTransformPanel.style.display = DisplayStyle.None;
                return;
            }

            if (_liveEditActive)
            {
                // The session is tied to a slot key and subslot, not to a flat position, so a
                // rebuild that only shifts positions keeps the same session.
                var sameTarget = _liveEditKey == slotKey && _liveEditIndex == subslot;
                if (!sameTarget) EndEditSession(revert: true);
            }

            // Closing the panel leaves the session and its unsaved live transform in the scene;
            // reopening on the same cell resumes it without resetting the values.
            if (!_transformPanelOpen)
            {
                if (_adminTransformPanel != null)
                    _adminTransformPanel.style.display = DisplayStyle.None;
                StopLiveTransformSync();
                return;
            }

            EnsureAdminTransformPanel();

            // Snapshots the item and the live transform as the baseline that cancel restores and
            // save compares against.
            if (!_liveEditActive)
            {
                var item = _state.EquippedItems[idx];
                _liveEditActive = true;
                _liveEditKey = slotKey;
                _liveEditIndex = subslot;
                _liveEditBundle = FirstBundle(item);
                _liveEditItemId = item.id;
                _liveEditOriginal = live.Value;
                _liveEditOriginalName = item.name;
                _liveEditOriginalDesc = item.description;
                _liveEditDirty = false;
                _adminTransformPanel.SetValues(live.Value);
                _adminTransformPanel.SetDetails(item.name, item.description);
                _adminTransformPanel.ClearStatus();
            }

            _adminTransformPanel.style.display = DisplayStyle.Flex;
            StartLiveTransformSync();
        }

        /// <summary>
        /// The scheduled item is created on first use and reused afterwards; the immediate call
        /// fills the panel without waiting for the first 66 ms tick.
        /// </summary>
        private void StartLiveTransformSync()
        {
            if (_adminTransformPanel == null) return;
            if (_liveTransformSync == null)
                _liveTransformSync = _adminTransformPanel.schedule.Execute(SyncPanelFromScene).Every(66);
            _liveTransformSync.Resume();
            SyncPanelFromScene();
        }

        private void StopLiveTransformSync()
        {
            _liveTransformSync?.Pause();
        }

        /// <summary>
        /// Skips the tick when there is no session or panel, or when the scene currently reports no
        /// live transform for the cell.
        /// </summary>
        private void SyncPanelFromScene()
        {
            if (!_liveEditActive || _liveEditKey == null || _adminTransformPanel == null) return;
            var live = _gearMounter.GetLiveTransform(_liveEditKey, _liveEditIndex);
            if (live == null) return;
            _adminTransformPanel.SyncValues(live.Value);
        }

        /// <summary>
        /// The panel is created hidden and its three handlers are attached only once, since this
        /// returns early when the panel already exists.
        /// </summary>
        private void EnsureAdminTransformPanel()
        {
            if (_adminTransformPanel != null) return;
            _adminTransformPanel = new AdminTransformPanel
            {
                style = { display = DisplayStyle.None },
            };
            _adminTransformPanel.Changed += OnAdminTransformChanged;
            _adminTransformPanel.SaveRequested += OnAdminTransformSaveRequested;
            _adminTransformPanel.CancelRequested += OnAdminTransformCancelRequested;
            _view.Add(_adminTransformPanel);
        }

        /// <summary>
        /// Each panel change goes straight to the mounted gear and never to the equipment store;
        /// the dirty flag lets EndEditSession revert it later.
        /// </summary>
        private void OnAdminTransformChanged(TransformOverride transform)
        {
            if (!_liveEditActive || _liveEditKey == null) return;
            _gearMounter.SetLiveTransform(_liveEditKey, _liveEditIndex, transform);
            _liveEditDirty = true;
        }

        /// <summary>
        /// Values are read from the panel before the first await, so further edits during the save
        /// do not change what is written. The steps run in order: colorable names when edited, then
        /// the transform, then name and description when changed, stopping at the first failure
        /// with its error shown. Only after all succeed do the originals move to the saved values,
        /// so a later cancel reverts to what was saved.
        /// </summary>
        private async void OnAdminTransformSaveRequested()
        {
            if (!_liveEditActive || _adminTransformPanel == null) return;
            // Without a first asset bundle there is nowhere to write the transform, so the save
            // stops before any call is made.
            if (_liveEditBundle == null)
            {
                _adminTransformPanel.ShowError("This item has no asset bundle to save to.");
                return;
            }

            var values = _adminTransformPanel.CurrentValues;
            var name = _adminTransformPanel.CurrentName;
            var desc = _adminTransformPanel.CurrentDescription;

            _adminTransformPanel.SetBusy(true);

            if (_colorNamesDirty)
            {
                var nameResult = await _setColorableNames.ExecuteAsync(_liveEditBundle, _colorNameEdits);
                if (!nameResult.IsSuccess)
                {
                    _logger.LogWarning("[SceneBuilder] Save colorable names failed: " + nameResult.Error);
                    _adminTransformPanel.ShowError(nameResult.Error);
                    return;
                }
            }

            var transformResult = await _saveItemTransform.ExecuteAsync(_liveEditBundle, values);
            if (!transformResult.IsSuccess)
            {
                _logger.LogWarning("[SceneBuilder] Save transform failed: " + transformResult.Error);
                _adminTransformPanel.ShowError(transformResult.Error);
                return;
            }

            // Ordinal comparison against the session snapshot; details are only written when name
            // or description actually differ and the item has an id.
            var metaChanged = !string.Equals(name, _liveEditOriginalName, StringComparison.Ordinal)
                              || !string.Equals(desc, _liveEditOriginalDesc, StringComparison.Ordinal);
            if (metaChanged && !string.IsNullOrEmpty(_liveEditItemId))
            {
                var metaResult = await _saveItemDetails.ExecuteAsync(_liveEditItemId, name, desc);
                if (!metaResult.IsSuccess)
                {
                    _logger.LogWarning("[SceneBuilder] Save details failed: " + metaResult.Error);
                    _adminTransformPanel.ShowError(metaResult.Error);
                    return;
                }
            }

            _liveEditOriginal = values;
            _liveEditOriginalName = name;
            _liveEditOriginalDesc = desc;
            _liveEditDirty = false;
            _colorNamesDirty = false;
            _adminTransformPanel.ShowSuccess("Saved to registry.");
        }

        /// <summary>
        /// Restores transform, name and description from the snapshot but keeps the session open;
        /// pending colour-name edits are discarded and the screen is rebuilt only when there were
        /// any.
        /// </summary>
        private void OnAdminTransformCancelRequested()
        {
            if (!_liveEditActive || _liveEditOriginal == null || _liveEditKey == null) return;
            _gearMounter.SetLiveTransform(_liveEditKey, _liveEditIndex, _liveEditOriginal.Value);
            _adminTransformPanel.SetValues(_liveEditOriginal.Value);
            _adminTransformPanel.SetDetails(_liveEditOriginalName, _liveEditOriginalDesc);
            _adminTransformPanel.ClearStatus();
            _liveEditDirty = false;

            // Restore the swatch labels/row to their registry state.
            if (_colorNameEdits.Count > 0)
            {
                _colorNameEdits.Clear();
                _colorNamesDirty = false;
                _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
                RenderState();
            }
        }

        /// <summary>
        /// Only records the edit; nothing is sent until the admin panel's save. A null name is
        /// stored as empty, and a colorable without a RawName cannot be renamed.
        /// </summary>
        private void OnColorableNameChanged(int index, string name)
        {
            if (index < 0 || index >= _state.Colorables.Count) return;
            var rawName = _state.Colorables[index].RawName;
            if (string.IsNullOrEmpty(rawName)) return;
            _colorNameEdits[rawName] = name ?? string.Empty;
            _colorNamesDirty = true;
        }

        /// <summary>
        /// The scene is put back only when a dirty session has an original and a key; polling
        /// always stops and every session field is cleared. Hiding the panel is left to callers.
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
        /// Returns null when the item is null or has no bundles, which the admin save reports as an
        /// error.
        /// </summary>
        private static InventoryAssetBundleDto FirstBundle(InventoryItemDto item)
        {
            if (item?.assetbundles == null || item.assetbundles.Length == 0) return null;
            return item.assetbundles[0];
        }

        /// <summary>
        /// Stores the outgoing flat position under the current primary slot before switching, then
        /// opens the aspect at the slot last recorded for it, or the registry default when none is
        /// recorded.
        /// </summary>
        private void OnAspectSelected(SlotAspect aspect)
        {
            _paperDollActive = false;
            Slot stored = default;
            var rememberedSlot = _builderSelectionStore.TryGetLastSlot(aspect, ref stored)
                ? stored
                : SlotRegistry.DefaultFor(aspect);
            _lastSelectedSubslotBySlot[_state.ActiveSlot] = _selectedSubslot;
            _selectedSubslot = ResolveSelectionFor(aspect, rememberedSlot);
            _state = BuildState(aspect, rememberedSlot, _state.TransformMode);
            _recordBuilderSelection.Execute(aspect, rememberedSlot);
            RenderState();
            _logger.Log($"[SceneBuilder] Aspect: {aspect}");
        }

        /// <summary>
        /// Same bookkeeping as an aspect change but within the current aspect: remember the
        /// outgoing position, restore the remembered one for the new slot, record it and render.
        /// </summary>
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

        // Flips back to the last category cell — the paper doll doesn't overwrite it.
        private void OnPaperDollToggled()
        {
            _paperDollActive = !_paperDollActive;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        // Lands the main paths on this Item's real Cell.
        private void OnPaperDollItemSelected(EverythingEquippedEntry entry)
        {
            if (entry == null) return;
            _paperDollActive = false;
            var baseAspect = SlotRegistry.BaseAspectOf(entry.Slot) ?? _state.ActiveAspect;
            var primarySlot = SlotRegistry.PrimarySlotFor(baseAspect, entry.Slot);
            _lastSelectedSubslotBySlot[_state.ActiveSlot] = _selectedSubslot;
            _pendingSelectCell = (entry.Slot, entry.Subslot);
            _state = BuildState(baseAspect, primarySlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Only unequips; no selection adjustment happens here, and the rebuild is left to the
        /// store's Changed notification.
        /// </summary>
        private void OnPaperDollItemDeleteRequested(EverythingEquippedEntry entry)
        {
            if (entry == null) return;
            _unequipItem.Execute(SlotRegistry.Kebab(entry.Slot), entry.Subslot);
        }

        private void OnTransformModeSelected(SbTransformMode mode)
        {
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, mode);
            RenderState();
            _logger.Log($"[SceneBuilder] Transform: {mode}");
        }

        /// <summary>
        /// Accepts positions up to the add cell only when more can be equipped: with 4 cells and
        /// room left, 0 to 4 are accepted; when full, 0 to 3.
        /// </summary>
        private void OnSubslotSelected(int index)
        {
            var max = _state.CanEquipMore ? _activeCells.Count : _activeCells.Count - 1;
            if (index < 0 || index > max) return;
            _selectedSubslot = index;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// If the selection is a filled cell in the same member slot the item resolves to, that
        /// cell is replaced; otherwise the item is appended after that slot's last item. With
        /// (Head, 1) selected and an item resolving to Head, subslot 1 is used; resolving to
        /// another member, its current count is used. The cap check only blocks appending.
        /// </summary>
        private async void OnItemSelected(InventoryItemDto item)
        {
            if (item == null) return;

            if (!item.is_local_upload)
            {
                // Catalog items must carry at least one asset bundle, since the equip call below
                // passes assetbundles[0]; uploads skip this check.
                if (item.assetbundles == null || item.assetbundles.Length == 0)
                {
                    _logger.LogWarning($"[SceneBuilder] Item '{item.id}' has no asset bundles.");
                    return;
                }
            }

            // The projected list is already scoped to the active category, so the first member slot the item
            // junctions to is a valid target under the current state.
            var members = SlotRegistry.CategoryMembers(_state.ActiveAspect, _state.ActiveSlot);
            var itemSlot = ResolveItemSlot(item, members);
            if (itemSlot == null)
            {
                _logger.LogWarning($"[SceneBuilder] Item '{item.id}' has no slot in the active category.");
                return;
            }

            var equipSlotKey = SlotRegistry.Kebab(itemSlot.Value);
            var equipped = _equipmentStore.GetEquipped(equipSlotKey);
            var anchorOnSameSlot = _selectedSubslot < _activeCells.Count
                ? _activeCells[_selectedSubslot]
                : ((Slot slot, int subslot)?)null;
            var subslotIndex = anchorOnSameSlot.HasValue && anchorOnSameSlot.Value.slot == itemSlot.Value
                ? anchorOnSameSlot.Value.subslot
                : equipped.Count;
            if (subslotIndex >= equipped.Count && equipped.Count >= MaxItemsPerSlot)
            {
                _logger.Log($"[SceneBuilder] Slot '{equipSlotKey}' at cap ({MaxItemsPerSlot}); ignoring equip.");
                return;
            }

            _logger.Log($"[SceneBuilder] Equip '{item.name}' → slot '{equipSlotKey}'[{subslotIndex}]");
            // Set before the await so any rebuild raised while the equip runs selects the new
            // item's cell.
            _pendingSelectCell = (itemSlot.Value, subslotIndex);

            if (item.is_local_upload)
                await _equipUploadedItem.ExecuteAsync(equipSlotKey, subslotIndex, item);
            else
                await _equipItem.ExecuteAsync(
                    equipSlotKey,
                    subslotIndex,
                    item.id,
                    item.name,
                    item.assetbundles[0]);
        }

        /// <summary>
        /// Unpublishing is applied at once; publishing first asks for confirmation, and local
        /// uploads are never sent.
        /// </summary>
        private void OnItemPublishToggleRequested(InventoryItemDto item, bool isPublished)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return;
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

            var name = string.IsNullOrEmpty(item.name) ? "this item" : item.name;
            var confirm = new Play.ConfirmModal(
                $"Publish “{name}”? It will become visible to all users.",
                confirmLabel: "Publish",
                cancelLabel: "Cancel");
            confirm.Confirmed += () =>
            {
                confirm.RemoveFromHierarchy();
                ApplyPublish(item, true);
            };
            confirm.Cancelled += () => confirm.RemoveFromHierarchy();
            _view.Add(confirm);
        }

        /// <summary>
        /// Fire-and-forget from the confirm handlers; a failure is only logged and the view is not
        /// changed.
        /// </summary>
        private async void ApplyPublish(InventoryItemDto item, bool isPublished)
        {
            var result = await _setItemFlags.ExecuteAsync(item.id, isPublished);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[SceneBuilder] Publish update failed for '{item.id}': {result.Error}");
            }
        }

        /// <summary>
        /// Only local uploads can be deleted, and only after the user confirms.
        /// </summary>
        private void OnItemDeleteRequested(InventoryItemDto item)
        {
            if (item == null || !item.is_local_upload) return;
            var name = string.IsNullOrEmpty(item.name) ? "this upload" : $"“{item.name}”";
            var confirm = new Play.ConfirmModal(
                $"Delete {name}? It also comes off wherever it's worn, and saved outfits will load without it.",
                confirmLabel: "Delete",
                cancelLabel: "Cancel");
            confirm.Confirmed += () =>
            {
                confirm.RemoveFromHierarchy();
                DeleteUpload(item);
            };
            confirm.Cancelled += () => confirm.RemoveFromHierarchy();
            _view.Add(confirm);
        }

        /// <summary>
        /// Worked example: with position 3 selected and the deleted id in cell 1 of the first three
        /// cells, shift is 1 and the selection moves to 2. The change is made before the await so
        /// rebuilds during the delete already use it, and it is undone if the delete fails.
        /// </summary>
        private async void DeleteUpload(InventoryItemDto item)
        {
            // The unequip compacts every Cell after the deleted one up by one — shift the anchor to match.
            var shift = 0;
            for (var i = 0; i < _selectedSubslot && i < _activeCells.Count; i++)
            {
                var (slot, index) = _activeCells[i];
                var equipped = _equipmentStore.GetEquipped(SlotRegistry.Kebab(slot));
                if (index < equipped.Count && equipped[index] == item.id) shift++;
            }
            _selectedSubslot -= shift;

            var result = await _deleteUploadedItem.ExecuteAsync(item.id);
            if (!result.IsSuccess)
            {
                _selectedSubslot += shift;
                _logger.LogWarning($"[SceneBuilder] Delete failed for '{item.id}': {result.Error}");
            }
        }

        /// <summary>
        /// The modal appears at once while tags load in the background. On submit, a non-empty note
        /// is appended first, then workflow flags are written if they changed; the first failure
        /// shows its error and keeps the modal open, and success closes it after 900 ms.
        /// </summary>
        private void OnItemAddNoteRequested(InventoryItemDto item)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return;
            if (item.is_local_upload)
            {
                _logger.Log($"[SceneBuilder] Ignoring add-note on local upload '{item.id}'.");
                return;
            }

            var modal = new AddNoteModal(item.name);
            _view.Add(modal);

            _ = LoadWorkflowTagsAsync(item.id, modal);

            modal.Submitted += async submission =>
            {
                if (!string.IsNullOrEmpty(submission.Note))
                {
                    var noteResult = await _appendItemNote.ExecuteAsync(item.id, submission.Note);
                    if (!noteResult.IsSuccess)
                    {
                        _logger.LogWarning($"[SceneBuilder] Add note failed for '{item.id}': {noteResult.Error}");
                        modal.ShowError(noteResult.Error);
                        return;
                    }
                }

                // Untouched tag state should not rewrite the row on every Submit.
                if (submission.FlagsChanged)
                {
                    var flagsResult = await _setWorkflowFlags.ExecuteAsync(item.id, submission.FlagIds);
                    if (!flagsResult.IsSuccess)
                    {
                        _logger.LogWarning($"[SceneBuilder] Set workflow tags failed for '{item.id}': {flagsResult.Error}");
                        modal.ShowError(flagsResult.Error);
                        return;
                    }
                }

                modal.ShowSuccess("Saved.");
                modal.schedule.Execute(() => modal.RemoveFromHierarchy()).StartingIn(900);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
        }

        /// <summary>
        /// On failure the modal is told tags are unavailable; on success the current tags are
        /// reduced to their ids for preselection against the full catalog.
        /// </summary>
        private async Task LoadWorkflowTagsAsync(string itemId, AddNoteModal modal)
        {
            var result = await _loadWorkflowTags.ExecuteAsync(itemId);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[SceneBuilder] Load workflow tags failed for '{itemId}': {result.Error}");
                modal.SetTagsUnavailable();
                return;
            }
            var currentIds = new List<int>();
            foreach (var tag in result.Value.Current) currentIds.Add(tag.id);
            modal.SetWorkflowTags(result.Value.Catalog, currentIds);
        }

        private void OnSearchChanged(string query)
        {
            _searchQuery = query ?? string.Empty;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// The axis value is used as the component index. Position and rotation change one
        /// component; scale with the link on sets all three, so 1.5 on any axis gives (1.5, 1.5,
        /// 1.5). The result goes to the store through the use case and the screen is not rebuilt
        /// here.
        /// </summary>
        private void OnAxisValueChanged(SbTransformMode mode, SbAxis axis, float value)
        {
            if (_selectedSubslot < 0 || _selectedSubslot >= _activeCells.Count) return;
            var (slot, subslot) = _activeCells[_selectedSubslot];
            var slotKey = SlotRegistry.Kebab(slot);

            var current = _equipmentStore.GetTransform(slotKey, subslot);
            var index = (int)axis;
            var next = mode switch
            {
                SbTransformMode.Position => new TransformDelta(
                    current.PositionPercent.With(index, value),
                    current.RotationDegrees,
                    current.ScaleFactor),
                SbTransformMode.Rotate => new TransformDelta(
                    current.PositionPercent,
                    current.RotationDegrees.With(index, value),
                    current.ScaleFactor),
                SbTransformMode.Scale => new TransformDelta(
                    current.PositionPercent,
                    current.RotationDegrees,
                    _scaleLinked
                        ? new AxisVec3(value, value, value)
                        : current.ScaleFactor.With(index, value)),
                _ => current,
            };
            _setSubslotTransform.Execute(slotKey, subslot, next);
        }

        private void OnScaleLinkToggled(bool linked)
        {
            _scaleLinked = linked;
        }

        /// <summary>
        /// Out-of-range indexes are ignored; a valid one becomes the selection that BuildState
        /// keeps across later rebuilds.
        /// </summary>
        private void OnColorableSelected(int colorIndex)
        {
            if (colorIndex < 0 || colorIndex >= _state.Colorables.Count) return;
            _selectedColorable = colorIndex;
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Applies only to a filled selected cell and a colorable index inside the current state's
        /// list; the add cell and stale indexes are ignored.
        /// </summary>
        private void OnColorChanged(int colorIndex, Rgba color)
        {
            if (_selectedSubslot < 0 || _selectedSubslot >= _activeCells.Count) return;
            if (colorIndex < 0 || colorIndex >= _state.Colorables.Count) return;
            var (slot, subslot) = _activeCells[_selectedSubslot];
            _setSubslotColor.Execute(SlotRegistry.Kebab(slot), subslot, colorIndex, color);
        }

        private void OnSubslotUnequipRequested(int index)
        {
            if (index < 0 || index >= _activeCells.Count) return;
            var (slot, subslot) = _activeCells[index];
            // Unequip shifts the list - keep the selection valid alongside the delete. Empty placeholders
            // (index == activeCells.Count, discarded by the view) don't shift anything.
            if (_selectedSubslot > index) _selectedSubslot--;
            _unequipItem.Execute(SlotRegistry.Kebab(slot), subslot);
        }

        private void OnSaveRequested()
        {
            // A campaign build saves into the campaign, never the user's own Library.
            if (_campaignBuild.Active) OpenCampaignSaveModal();
            else OpenSaveModal();
        }

        /// <summary>
        /// Stage-set builds show a different pair of aspect tabs from character builds, theme the
        /// view, label the library with the campaign name and install a leave guard. Selection and
        /// search are reset and the state opens on PostProcessingEffects for stage sets or
        /// GearItems otherwise.
        /// </summary>
        private void EnterCampaignMode()
        {
            var narrow = _campaignBuild.Kind == CampaignBuildKind.StageSet;
            _view.SetAspectTabsVisible(!narrow, !narrow, narrow, narrow, false);
            _view.SetCampaignBuildTheme(true);
            _view.SetLibraryLabel(" - " + _campaignBuild.CampaignName);
            _navigationGuard.Set(PromptLeaveCampaignBuild);

            _selectedSubslot = 0;
            _selectedColorable = -1;
            _searchQuery = string.Empty;
            _lastSelectedSubslotBySlot.Clear();
            var aspect = narrow ? SlotAspect.PostProcessingEffects : SlotAspect.GearItems;
            var slot = SlotRegistry.DefaultFor(aspect);
            _recordBuilderSelection.Execute(aspect, slot);
            _state = BuildState(aspect, slot, SbTransformMode.Position);
        }

        /// <summary>
        /// On confirm the build is saved, the modal closes and campaign mode ends, then afterSave
        /// runs when given, which is how the leave prompt continues its navigation; otherwise the
        /// Campaign screen is shown.
        /// </summary>
        private void OpenCampaignSaveModal(Action afterSave = null)
        {
            var title = _campaignBuild.IsNew ? "Save - " + NewKindLabel(_campaignBuild.Kind) : "Save - " + _campaignBuild.TargetName;
            var modal = new CampaignSaveModal(_campaignBuild.CampaignName, title, _campaignBuild.TargetName);
            modal.Confirmed += name =>
            {
                SaveToCampaign(name);
                modal.RemoveFromHierarchy();
                ExitCampaignMode();
                if (afterSave != null) afterSave();
                else _router.Show(ScreenId.Campaign, true);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>
        /// Any kind other than StageSet and PostFx is labelled "Character".
        /// </summary>
        private static string NewKindLabel(CampaignBuildKind kind) => kind switch
        {
            CampaignBuildKind.StageSet => "Stage Set",
            CampaignBuildKind.PostFx => "PostFX",
            _ => "Character",
        };

        private string CampaignBuildTitle()
        {
            return !string.IsNullOrWhiteSpace(_campaignBuild.TargetName)
                ? _campaignBuild.TargetName
                : "Unsaved " + NewKindLabel(_campaignBuild.Kind);
        }

        /// <summary>
        /// The cover is captured before the snapshot is built. Stage sets store post-processing
        /// effects and stage props; every other kind stores gear items and character effects, each
        /// with the campaign, target and encounter ids.
        /// </summary>
        private void SaveToCampaign(string name)
        {
            var stageSet = _campaignBuild.Kind == CampaignBuildKind.StageSet;
            var cover = CaptureCampaignCover(name, stageSet ? SlotAspect.StageSet : SlotAspect.Character);

            if (stageSet)
            {
                var snapshot = _sceneSnapshots.Build(name, null, SlotAspect.StageSet);
                _campaignEdit.SaveStageSet(
                    _campaignBuild.CampaignId,
                    _campaignBuild.TargetId,
                    name,
                    cover,
                    CollectCampaignItems(SlotAspect.PostProcessingEffects),
                    CollectCampaignItems(SlotAspect.StageProps),
                    snapshot,
                    _campaignBuild.EncounterId);
            }
            else
            {
                var snapshot = _sceneSnapshots.Build(name, null, SlotAspect.Character);
                _campaignEdit.SaveCharacter(
                    _campaignBuild.CampaignId,
                    _campaignBuild.TargetId,
                    name,
                    cover,
                    CollectCampaignItems(SlotAspect.GearItems),
                    CollectCampaignItems(SlotAspect.CharacterEffects),
                    snapshot,
                    _campaignBuild.EncounterId);
            }
        }

        // Nothing captured saves no cover.
        private string CaptureCampaignCover(string name, SlotAspect scope)
        {
            // Captures 512 by 512 for the given scope; a missing capture service or an empty image
            // gives no cover, and a missing store also yields null.
            var png = _thumbnailCapture?.CapturePng(512, 512, scope);
            if (png == null || png.Length == 0) return null;
            return _thumbnailStore?.Save(png, name);
        }

        // Each equipped item reports its name, icon URL and id.
        private List<CampaignItemDto> CollectCampaignItems(SlotAspect family)
        {
            var items = new List<CampaignItemDto>();
            foreach (var slot in SlotRegistry.SlotsFor(family))
            {
                var equipped = _equipmentStore.GetEquipped(SlotRegistry.Kebab(slot));
                foreach (var id in equipped)
                {
                    var item = FindInventoryItem(id);
                    if (item == null) continue;
                    items.Add(new CampaignItemDto
                    {
                        name = item.name,
                        icon_url = item.icon_url,
                        item_id = item.id,
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Undoes EnterCampaignMode's view changes and guard and restores the main library label;
        /// the state itself is not rebuilt here.
        /// </summary>
        private void ExitCampaignMode()
        {
            _campaignBuild.End();
            _navigationGuard.Clear();
            _view.SetAspectTabsVisible(true, true, true, true, true);
            _view.SetCampaignBuildTheme(false);
            _view.SetLibraryLabel(" - Main Library");
        }

        /// <summary>
        /// The saving flag is local to this modal and blocks a second submit while one is in
        /// flight; it is cleared again only on failure, since success removes the modal.
        /// </summary>
        private void OpenSaveModal(Action onSaved = null)
        {
            var initialName = _draftStore.SceneName ?? _state.CharacterName;
            var modal = new SaveSceneModal(initialName, confirmLabel: "Quick Save");
            var saving = false;

            modal.Confirmed += (name, aspect) =>
            {
                if (saving) return;
                // The callback receives a matching outfit or null; its id, when present, becomes
                // the overwrite target for SaveAsync.
                SaveOverwritePrompt.Run(_view, _outfitStore, name, aspect, overwriteMatch: async match =>
                {
                    if (saving) return;
                    saving = true;
                    var result = await SaveAsync(name, aspect, overwriteId: match?.id);
                    if (!result.IsSuccess)
                    {
                        modal.ShowError(result.Error);
                        saving = false;
                        return;
                    }
                    modal.RemoveFromHierarchy();
                    _ = _loadOutfits.ExecuteAsync();
                    onSaved?.Invoke();
                }, contentModal: modal);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>
        /// The draft name is set and rendered before the thumbnail is captured, so the title
        /// already shows the new name. Scene and PaperDoll saves may overwrite and default to the
        /// current draft's scene id; other aspects overwrite only when an explicit id is given.
        /// </summary>
        private async Task<Result<string>> SaveAsync(string name, SlotAspect aspect, string overwriteId = null)
        {
            _setDraftName.Execute(name);
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();

            var png = _thumbnailCapture?.CapturePng(512, 512, aspect);
            var isSceneSave = aspect == SlotAspect.Scene || aspect == SlotAspect.PaperDoll;
            var effectiveOverwriteId = overwriteId ?? (isSceneSave ? _draftStore.SceneId : null);
            var result = await _saveScene.ExecuteAsync(name, png, effectiveOverwriteId, aspect,
                allowExisting: isSceneSave);
            LogSaveResult(result, $"Saved '{name}' as {aspect}", "Save");
            return result;
        }

        /// <summary>
        /// Logs the outcome with the new id on success or the error on failure and returns the
        /// success flag.
        /// </summary>
        private bool LogSaveResult(Result<string> result, string successMessage, string action)
        {
            if (result.IsSuccess) _logger.Log($"[SceneBuilder] {successMessage} ({result.Value}).");
            else _logger.LogWarning($"[SceneBuilder] {action} failed: {result.Error}");
            return result.IsSuccess;
        }

        private void OnNewCharacterRequested()
        {
            NewScenePrompt.Run(_view, _draftStore, OpenSaveModal, ResetForNewCharacter);
        }

        // There is no drop event, so the drop source queue is polled.
        private void StartWatchingFileDrops()
        {
            // The queue is cleared before polling starts, so drops left from before this screen
            // opened are ignored.
            if (_fileDrop == null || !_fileDrop.IsSupported) return;
            _fileDrop.Clear();
            _dropPoll = _view.schedule.Execute(PollFileDrops).Every(DropPollMilliseconds);
        }

        private void PollFileDrops()
        {
            // Takes at most one drop per tick and then clears the queue, so other drops queued in
            // the same interval are discarded.
            if (!_fileDrop.TryDequeueDrop(out var drop) || drop == null) return;
            _fileDrop.Clear();
            OnFileDropped(drop);
        }

        /// <summary>
        /// With the import modal open, a drop anywhere starts an import; otherwise only a drop on
        /// the import button counts, and it goes through the discard prompt first.
        /// </summary>
        private void OnFileDropped(FileDropDto drop)
        {
            // An open import modal takes the drop directly.
            if (_importModal != null)
            {
                _ = ImportAsync(drop.path);
                return;
            }
            if (!_view.IsImportButtonAt(drop.x, drop.y)) return;
            _logger.Log($"[SceneBuilder] Outfit file dropped on the import button: '{drop.path}'.");
            PromptDiscardForImport(() => BeginImportOfDroppedFile(drop.path));
        }

        private void OnImportRequested()
        {
            PromptDiscardForImport(() => OpenImportModal());
        }

        /// <summary>
        /// Returns early while a prompt or an import is in progress; a clean draft runs proceed at
        /// once without asking.
        /// </summary>
        private void PromptDiscardForImport(Action proceed)
        {
            if (_importPromptOpen || _importing) return;

            // Importing replaces the draft, so unsaved changes would be lost.
            if (!_draftStore.IsDirty)
            {
                proceed();
                return;
            }

            var confirm = new VelvoVo.ZenneLor.UI.Screens.Play.ConfirmModal(
                "You have unsaved changes. Importing will discard them — continue?",
                "Import Anyway", "Cancel", cancelIsSecondary: false);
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
        /// Returned so the dropped-file path can mark it busy straight away; the modal's browse
        /// button runs the file-picker import.
        /// </summary>
        private ImportOutfitModal OpenImportModal()
        {
            var modal = new ImportOutfitModal(_fileDrop != null && _fileDrop.IsSupported);
            modal.Cancelled += CloseImportModal;
            modal.BrowseRequested += () => BrowseAndImportAsync();
            _importModal = modal;
            _view.Add(modal);
            return modal;
        }

        private void BeginImportOfDroppedFile(string path)
        {
            OpenImportModal().SetBusy(busy: true);
            _ = ImportAsync(path);
        }

        private void CloseImportModal()
        {
            _importModal?.RemoveFromHierarchy();
            _importModal = null;
        }

        /// <summary>
        /// Offers zip files only; an empty path means the picker was cancelled and nothing is
        /// imported.
        /// </summary>
        private async Task BrowseAndImportAsync()
        {
            if (_importing) return;
            var path = await _fileBrowser.OpenSingleFileAsync("Import Outfit", new[] { "zip" });
            if (string.IsNullOrEmpty(path))
            {
                _logger.Log("[SceneBuilder] Import cancelled at the file picker.");
                return;
            }
            await ImportAsync(path);
        }

        /// <summary>
        /// _importing is cleared before the result is handled. On failure the modal stays open with
        /// the error; on success it closes and the screen adopts the imported draft. When no modal
        /// is open, the null-conditional calls simply do nothing.
        /// </summary>
        private async Task ImportAsync(string path)
        {
            if (_importing) return;
            _importing = true;
            _importModal?.SetBusy(true);

            var result = await _importOutfitArchive.ExecuteAsync(path);

            _importing = false;
            if (!result.IsSuccess)
            {
                _importModal?.SetBusy(false);
                _importModal?.ShowError(result.Error);
                return;
            }

            CloseImportModal();
            AdoptImportedScene();
        }

        // The draft now belongs to the import, so reset selection that indexed the previous scene.
        private void AdoptImportedScene()
        {
            // Keeps the active aspect, slot and transform mode and resets only the selection,
            // search and remembered positions.
            _selectedSubslot = 0;
            _selectedColorable = -1;
            _searchQuery = string.Empty;
            _lastSelectedSubslotBySlot.Clear();
            _state = BuildState(_state.ActiveAspect, _state.ActiveSlot, _state.TransformMode);
            RenderState();
        }

        /// <summary>
        /// Resets the draft and the post effects, clears selection and search, and returns to the
        /// default GearItems slot in Position mode.
        /// </summary>
        private void ResetForNewCharacter()
        {
            _startNewCharacter.Execute();
            _resetPostEffects.Execute();
            _selectedSubslot = 0;
            _selectedColorable = -1;
            _searchQuery = string.Empty;
            _lastSelectedSubslotBySlot.Clear();
            var defaultSlot = SlotRegistry.DefaultFor(SlotAspect.GearItems);
            _state = BuildState(SlotAspect.GearItems, defaultSlot, SbTransformMode.Position);
            RenderState();
        }

        /// <summary>
        /// Captures 1920 by 1080 with Scene scope and suggests a file name stamped with the local
        /// time to the second; a null capture or an empty returned path stops with only a log line.
        /// </summary>
        private async void OnScreenshotRequested()
        {
            var png = _thumbnailCapture?.CapturePng(1920, 1080, SlotAspect.Scene); // full-resolution PNG for saving
            if (png == null)
            {
                _logger.LogWarning("[SceneBuilder] Screenshot failed: no capture available.");
                return;
            }

            var defaultName = $"scene-screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            var savedPath = await _fileBrowser.SaveFileAsync("Save Screenshot", defaultName, "png", png);
            if (string.IsNullOrEmpty(savedPath))
            {
                _logger.Log("[SceneBuilder] Screenshot cancelled.");
                return;
            }
            _logger.Log($"[SceneBuilder] Screenshot saved to '{savedPath}'.");
        }

        private void OnPostEffectsRequested()
        {
            _logger.Log("[SceneBuilder] Post Effects — routing to PostEffectsBuilder.");
            _router.Show(ScreenId.PostEffectsBuilder, true);
        }

        private void OnBackRequested()
        {
            _backNavigator.GoBack();
        }

        /// <summary>
        /// Save opens the campaign save modal with navigate as its continuation, so leaving waits
        /// for the save; Discard ends campaign mode and navigates straight away.
        /// </summary>
        private void PromptLeaveCampaignBuild(Action navigate)
        {
            var confirm = new Play.ConfirmModal(
                $"Would you like to save your {NewKindLabel(_campaignBuild.Kind)} before leaving?",
                "Save", "Discard", cancelIsSecondary: true);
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
        /// Admins may also pick glb and gltf files. The target is the active primary slot, not a
        /// resolved member slot, and the subslot follows the same replace-or-append rule and cap as
        /// OnItemSelected. The upload id is a fresh GUID in 32-digit form, and the display name is
        /// the file name without its extension.
        /// </summary>
        private async void OnUploadRequested()
        {
            var extensions = _sessionStore.IsAdmin
                ? new[] { "png", "jpg", "jpeg", "glb", "gltf" }
                : new[] { "png", "jpg", "jpeg" };

            var title = _sessionStore.IsAdmin ? "Upload Image, glTF, or GLB" : "Upload Image";
            var path = await _fileBrowser.OpenSingleFileAsync(title, extensions);
            if (string.IsNullOrEmpty(path))
            {
                _logger.Log("[SceneBuilder] Upload cancelled.");
                return;
            }

            var itemSlot = _state.ActiveSlot;
            var equipSlotKey = SlotRegistry.Kebab(itemSlot);
            var equipped = _equipmentStore.GetEquipped(equipSlotKey);
            var anchorOnSameSlot = _selectedSubslot < _activeCells.Count
                ? _activeCells[_selectedSubslot]
                : ((Slot slot, int subslot)?)null;
            var subslotIndex = anchorOnSameSlot.HasValue && anchorOnSameSlot.Value.slot == itemSlot
                ? anchorOnSameSlot.Value.subslot
                : equipped.Count;
            if (subslotIndex >= equipped.Count && equipped.Count >= MaxItemsPerSlot)
            {
                _logger.Log($"[SceneBuilder] Slot '{equipSlotKey}' at cap ({MaxItemsPerSlot}); ignoring upload.");
                return;
            }

            // Arm auto-select before the await — the equip-triggered inventory refresh checks the anchor.
            _pendingSelectCell = (itemSlot, subslotIndex);

            var uploadId = $"upload-{Guid.NewGuid():N}";
            var displayName = System.IO.Path.GetFileNameWithoutExtension(path);
            _logger.Log($"[SceneBuilder] Upload '{displayName}' → slot '{equipSlotKey}'[{subslotIndex}]");
            var result = await _uploadGearItem.ExecuteAsync(equipSlotKey, subslotIndex, uploadId, path);
            if (!result.IsSuccess)
            {
                _logger.LogWarning("[SceneBuilder] Upload failed: " + result.Error);
            }
        }

        /// <summary>
        /// Ends any live edit with a revert first, then detaches every handler the constructor
        /// attached, pauses the drop poll, forgets the import modal and ends an active campaign
        /// build.
        /// </summary>
        public void Dispose()
        {
            // Any subscriber unwinding mid-edit would otherwise leave the scene with un-saved drag offsets.
            EndEditSession(revert: true);
            _view.AspectSelected -= OnAspectSelected;
            _view.SlotSelected -= OnSlotSelected;
            _view.TransformModeSelected -= OnTransformModeSelected;
            _view.ItemSelected -= OnItemSelected;
            _view.ItemPublishToggleRequested -= OnItemPublishToggleRequested;
            _view.ItemAddNoteRequested -= OnItemAddNoteRequested;
            _view.ItemDeleteRequested -= OnItemDeleteRequested;
            _view.TransformToggleRequested -= OnTransformToggleRequested;
            _view.SearchChanged -= OnSearchChanged;
            _view.SubslotSelected -= OnSubslotSelected;
            _view.SubslotUnequipRequested -= OnSubslotUnequipRequested;
            _view.AxisValueChanged -= OnAxisValueChanged;
            _view.ScaleLinkToggled -= OnScaleLinkToggled;
            _view.ColorableSelected -= OnColorableSelected;
            _view.ColorableNameChanged -= OnColorableNameChanged;
            _view.ColorChanged -= OnColorChanged;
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
            // Pausing stops PollFileDrops from running against a disposed presenter; it is null
            // when drops were never supported.
            _dropPoll?.Pause();
            _dropPoll = null;
            _importModal = null;
            // Back off any campaign build this screen was working in.
            if (_campaignBuild.Active) ExitCampaignMode();
        }
    }
}
