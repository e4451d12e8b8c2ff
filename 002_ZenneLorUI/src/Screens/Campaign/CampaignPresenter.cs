/*
 * Drives the campaign screen by turning events from CampaignView into calls on CampaignEditUseCase
 * and the other use cases, then re-rendering the view from CampaignStore, the current tree
 * selection and the search text. The selection, search text and the set of items the user hid are
 * kept here and survive re-renders. A selection that BeginBuild handed to CampaignBuildSession is
 * restored in the constructor when the screen is rebuilt after a builder. Naming, confirming,
 * saving and importing all go through modals added to the view, and each Confirmed or Cancelled
 * handler removes its modal. Dispose undoes the constructor's subscriptions and makes hidden items
 * visible again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Play;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    /// <summary>
    /// Holds subscriptions to the view's events and to five stores' Changed events. Dispose must be
    /// called when the screen is torn down, or these handlers stay attached to a view that is gone.
    /// </summary>
    public sealed class CampaignPresenter : IDisposable
    {
        private readonly CampaignView _view;
        private readonly LanguageStore _languageStore;
        private readonly ILogger _logger;
        private readonly CampaignStore _store;
        private readonly CampaignEditUseCase _edit;
        private readonly IThumbnailCapture _thumbnailCapture;
        private readonly IFileBrowser _fileBrowser;
        private readonly OutfitStore _outfitStore;
        private readonly LoadOutfitsUseCase _loadOutfits;
        private readonly IImageLoader _imageLoader;
        private readonly ScreenRouter _router;
        private readonly BuilderEntryIntent _builderEntry;
        private readonly CampaignBuildSession _campaignBuild;
        private readonly LoadOutfitUseCase _loadOutfit;
        private readonly EquipmentStore _equipmentStore;
        private readonly PostEffectsStore _postEffectsStore;
        private readonly ResetPostEffectsUseCase _resetPostEffects;
        private readonly SelectDraftSceneUseCase _selectDraftScene;
        private readonly SceneGearUseCase _sceneGear;
        private readonly BackNavigator _backNavigator;
        private readonly InventoryStore _inventoryStore;
        private readonly UserContentStore _userContentStore;
        private readonly LoadInventoryUseCase _loadInventory;
        private readonly DraftStore _draftStore;
        private readonly StartNewCharacterUseCase _startNewCharacter;
        private readonly SaveSceneUseCase _saveScene;
        private readonly SetDraftNameUseCase _setDraftName;
        /// <summary>
        /// Id of the "create new" card in the roster import tab. It shares the picks dictionary
        /// with real item ids, so clicking it runs CreateForEncounter instead of adding an existing
        /// item.
        /// </summary>
        private const string CreateCardId = "+create";

        /// <summary>
        /// Current tree node; an empty CampaignSelection means nothing specific is selected.
        /// Handlers replace it rather than change it, and it is passed into every render and into
        /// CampaignBuildSession.Begin.
        /// </summary>
        private CampaignSelection _selection = new CampaignSelection();
        /// <summary>
        /// Never null, because OnSearchChanged maps null to an empty string before storing it.
        /// </summary>
        private string _searchQuery = string.Empty;
        /// <summary>
        /// Ids the user hid through ItemVisibilityToggled. Dispose sets each one visible again, so
        /// hiding does not outlast the screen.
        /// </summary>
        private readonly HashSet<string> _hiddenItemIds = new HashSet<string>();

        public CampaignPresenter(CampaignView view, LanguageStore languageStore, ILogger logger,
            CampaignStore store, CampaignEditUseCase edit, IThumbnailCapture thumbnailCapture,
            IFileBrowser fileBrowser, OutfitStore outfitStore, LoadOutfitsUseCase loadOutfits,
            IImageLoader imageLoader, ScreenRouter router, BuilderEntryIntent builderEntry,
            CampaignBuildSession campaignBuild, LoadOutfitUseCase loadOutfit,
            EquipmentStore equipmentStore, PostEffectsStore postEffectsStore,
            ResetPostEffectsUseCase resetPostEffects, SelectDraftSceneUseCase selectDraftScene,
            SceneGearUseCase sceneGear, BackNavigator backNavigator,
            InventoryStore inventoryStore, UserContentStore userContentStore,
            LoadInventoryUseCase loadInventory, DraftStore draftStore,
            StartNewCharacterUseCase startNewCharacter, SaveSceneUseCase saveScene,
            SetDraftNameUseCase setDraftName)
        {
            _view = view;
            _languageStore = languageStore;
            _logger = logger;
            _store = store;
            _edit = edit;
            _thumbnailCapture = thumbnailCapture;
            _fileBrowser = fileBrowser;
            _outfitStore = outfitStore;
            _loadOutfits = loadOutfits;
            _imageLoader = imageLoader;
            _router = router;
            _builderEntry = builderEntry;
            _campaignBuild = campaignBuild;
            _loadOutfit = loadOutfit;
            _equipmentStore = equipmentStore;
            _postEffectsStore = postEffectsStore;
            _resetPostEffects = resetPostEffects;
            _selectDraftScene = selectDraftScene;
            _backNavigator = backNavigator;
            _sceneGear = sceneGear;
            _inventoryStore = inventoryStore;
            _userContentStore = userContentStore;
            _loadInventory = loadInventory;
            _draftStore = draftStore;
            _startNewCharacter = startNewCharacter;
            _saveScene = saveScene;
            _setDraftName = setDraftName;

            // Each += in this block has a matching -= in Dispose. A handler added here needs its
            // removal added there.
            _view.CampaignActivated += OnCampaignActivated;
            _view.CampaignListRequested += OnCampaignListRequested;
            _view.CampaignDeleteRequested += OnCampaignDeleteRequested;
            _view.CampaignRenameRequested += OnCampaignRenameRequested;
            _view.NodeSelected += OnNodeSelected;
            _view.SearchChanged += OnSearchChanged;
            _view.AddRequested += OnAddRequested;
            _view.EditRequested += OnEditRequested;
            _view.ImportRequested += OnImportRequested;
            _view.RemoveRequested += OnRemoveRequested;
            _view.RenameRequested += OnRenameRequested;
            _view.NotesSaved += OnNotesSaved;
            _view.EncounterDetailsSaved += OnEncounterDetailsSaved;
            _view.EncounterItemMoved += OnEncounterItemMoved;
            _view.ChapterDetailsSaved += OnChapterDetailsSaved;
            _view.TreeItemMoved += OnTreeItemMoved;
            _view.CopyRequested += OnCopyRequested;
            _view.ScreenshotRequested += OnScreenshotRequested;
            _view.BackRequested += OnBackRequested;
            _view.NewSceneRequested += OnNewSceneRequested;
            _view.FilterRequested += OnFilterRequested;
            _view.AddCampaignRequested += OnAddCampaignRequested;
            _view.PresetLoadRequested += OnPresetLoadRequested;
            _view.ClearCategoryRequested += OnClearCategoryRequested;
            _view.ItemVisibilityToggled += OnItemVisibilityToggled;
            // Campaign data changes trigger a full render. Equipment, post-effects, inventory and
            // user-content changes only refresh the active-item markers, because they affect what
            // is worn but not the tree.
            _store.Changed += RenderFromStore;
            _equipmentStore.Changed += RefreshActiveItems;
            _postEffectsStore.Changed += RefreshActiveItems;
            _inventoryStore.Changed += RefreshActiveItems;
            _userContentStore.Changed += RefreshActiveItems;

            // A selection comes back only when returning from a builder opened by BeginBuild,
            // which gave the build session the selection current at that time. Otherwise the
            // screen starts with an empty selection.
            CampaignSelection resumed = _campaignBuild.ConsumeReturn();
            if (resumed != null)
            {
                _selection = resumed;
            }

            // Both loads start without being awaited, so the first render below uses whatever the
            // stores hold now. If the inventory store later raises Changed, RefreshActiveItems
            // updates the markers.
            _loadOutfits.ExecuteAsync();
            _loadInventory.EnsureLoadedAsync();
            RenderFromStore();
        }

        // Names in use by the selected encounter's items.
        private void RefreshActiveItems()
        {
            // Runs on store Changed events. It swaps only the active-item set and leaves the rest
            // of the rendered state as it was.
            _view.SetActiveItems(ActiveItemIds());
        }

        // Items the player put on that are in the selected encounter, counted even
        // when unsaved
        private IReadOnlyCollection<string> ActiveItemIds()
        {
            // The result stays empty unless an encounter is selected and that encounter still
            // exists in the store.
            var ids = new HashSet<string>();
            if (_selection.Kind != CampaignNodeKind.Encounter) return ids;

            EncounterDto encounter = FindEncounter(_selection.CampaignId, _selection.ItemId);
            if (encounter == null) return ids;

            // While the inventory store is empty, every id counts as known, so wear checks do not
            // fail just because the inventory has not loaded yet. Once the store has items, an id
            // counts only if FindInventoryItem finds it in user content or the inventory.
            bool inventoryLoaded = _inventoryStore.Items.Count > 0;
            bool isKnown(string id) => !inventoryLoaded || FindInventoryItem(id) != null;
            // Adds an item's id when OutfitContent reports its preset as worn. A null item list is
            // treated as empty.
            void Add(IEnumerable<ICampaignItem> items)
            {
                foreach (ICampaignItem item in items ?? Array.Empty<ICampaignItem>())
                {
                    if (OutfitContent.IsWorn(EncounterPresetOf(item), _equipmentStore, _postEffectsStore, isKnown))
                        ids.Add(item.id);
                }
            }

            // Characters, stage sets and PostFX are checked in turn. Because ids is a set, an id
            // appears at most once.
            Add(encounter.characters);
            Add(encounter.stage_set);
            Add(encounter.post_fx);
            return ids;
        }

        private EncounterDto FindEncounter(string campaignId, string encounterId)
        {
            // Linear scan over all campaigns. Campaigns with a null encounter list are skipped,
            // the first encounter with a matching id wins, and null is returned when either id has
            // no match.
            foreach (CampaignSummaryDto campaign in _store.Campaigns)
            {
                if (campaign.id != campaignId || campaign.encounters == null) continue;
                foreach (EncounterDto encounter in campaign.encounters)
                    if (encounter.id == encounterId) return encounter;
            }
            return null;
        }

        /// <summary>
        /// Maps each known campaign item type to its stored preset. Any other ICampaignItem gives
        /// null.
        /// </summary>
        private static EquippableGroupDto EncounterPresetOf(ICampaignItem item)
        {
            switch (item)
            {
                case CampaignCharacterDto character: return character.preset;
                case CampaignLocationDto location: return location.preset;
                case CampaignPostFxDto postFx: return postFx.preset;
                default: return null;
            }
        }

        /// <summary>
        /// A null preset is only logged. A failed load is also only logged, so the view gets no
        /// feedback in either case.
        /// </summary>
        private async void OnPresetLoadRequested(EquippableGroupDto preset)
        {
            if (preset == null)
            {
                _logger.Log("[Campaign] Selected item has no loadable preset.");
                return;
            }
            // When the preset would replace the whole scene, the draft scene is selected first
            // with a null id and the preset's name. This happens before the load starts.
            if (OutfitContent.ReplacesWholeScene(preset, _equipmentStore))
                _selectDraftScene.Execute(null, preset.name);

            Result<bool> result = await _loadOutfit.ExecuteAsync(preset);
            if (!result.IsSuccess) _logger.LogWarning("[Campaign] Load preset failed: " + result.Error);
        }

        /// <summary>
        /// Only the three "all" sections act here; any other node kind is ignored. Characters and
        /// stage sets clear their slot category, and PostFX resets every effect.
        /// </summary>
        private void OnClearCategoryRequested(CampaignNodeKind section)
        {
            switch (section)
            {
                case CampaignNodeKind.AllCharacters:
                    _sceneGear.ClearCategory(SlotAspect.Character);
                    break;
                case CampaignNodeKind.AllLocations:
                    _sceneGear.ClearCategory(SlotAspect.Set);
                    break;
                case CampaignNodeKind.AllPostFx:
                    _resetPostEffects.Execute();
                    break;
            }
        }

        private void OnItemVisibilityToggled(string itemId, bool hidden)
        {
            // The view reports "hidden" while the scene gear takes "visible", hence the negation.
            // The id is also tracked so Dispose can show it again.
            _sceneGear.SetItemVisible(itemId, !hidden);
            if (hidden) _hiddenItemIds.Add(itemId);
            else _hiddenItemIds.Remove(itemId);
        }

        /// <summary>
        /// Builds a new view state on every call, recomputing the active items each time.
        /// </summary>
        private void RenderFromStore()
        {
            _view.Render(new CampaignViewState
            {
                Campaigns = _store.Campaigns,
                ActiveCampaignId = _store.ActiveCampaignId,
                Selection = _selection,
                SearchQuery = _searchQuery,
                ActiveItemIds = ActiveItemIds()
            });
        }

        /// <summary>
        /// If the campaign is already active, the store will not change, so the new selection is
        /// rendered at once. Otherwise the edit use case switches the active campaign, and no
        /// render happens here.
        /// </summary>
        private void OnCampaignActivated(string campaignId)
        {
            _selection = new CampaignSelection { Kind = CampaignNodeKind.Campaign, CampaignId = campaignId };
            if (_store.ActiveCampaignId == campaignId) RenderFromStore();
            else _edit.SelectActive(campaignId);
        }

        /// <summary>
        /// Clears the selection and releases the active campaign; no render is called from here.
        /// </summary>
        private void OnCampaignListRequested()
        {
            _selection = new CampaignSelection();
            _edit.ReleaseActive();
        }

        /// <summary>
        /// Empty ids are ignored. The question names the campaign when the store knows it and is
        /// generic otherwise.
        /// </summary>
        private void OnCampaignDeleteRequested(string campaignId)
        {
            if (string.IsNullOrEmpty(campaignId)) return;

            string campaignName = CampaignName(campaignId);
            ConfirmModal modal = new ConfirmModal(
                campaignName == null
                    ? _languageStore.Translate("Are you sure you want to delete this campaign?")
                    : _languageStore.Translate("Are you sure you want to delete \"{0}\"?", campaignName),
                _languageStore.Translate("Delete"), _languageStore.Translate("Cancel"));
            modal.Confirmed += () =>
            {
                modal.RemoveFromHierarchy();
                // The selection is cleared only if it belonged to the deleted campaign, and this
                // happens before the removal call.
                if (_selection.CampaignId == campaignId) _selection = new CampaignSelection();
                _edit.RemoveCampaign(campaignId);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void OnCampaignRenameRequested(string campaignId, string newName)
        {
            // Empty ids and blank or whitespace names are dropped without feedback.
            if (string.IsNullOrEmpty(campaignId) || string.IsNullOrWhiteSpace(newName)) return;
            _edit.RenameCampaign(campaignId, newName);
        }

        /// <summary>
        /// Returns null when no campaign matches; callers fall back to a translated generic label.
        /// </summary>
        private string CampaignName(string campaignId)
        {
            foreach (CampaignSummaryDto campaign in _store.Campaigns)
                if (campaign.id == campaignId) return campaign.name;
            return null;
        }

        private void OnNodeSelected(CampaignSelection selection)
        {
            // A null selection from the view becomes an empty one, so _selection is never null.
            _selection = selection ?? new CampaignSelection();
            RenderFromStore();
        }

        private void OnSearchChanged(string query)
        {
            _searchQuery = query ?? string.Empty;
            RenderFromStore();
        }

        private void OnBackRequested()
        {
            _backNavigator.GoBack();
        }

        private void OnNewSceneRequested()
        {
            // NewScenePrompt receives OpenSaveModal as the save path and ResetForNewScene as the
            // reset step.
            NewScenePrompt.Run(_view, _languageStore, _draftStore, OpenSaveModal, ResetForNewScene);
        }

        private void ResetForNewScene()
        {
            // Starts a fresh character first, then resets post effects.
            _startNewCharacter.Execute();
            _resetPostEffects.Execute();
        }

        private void OpenSaveModal(Action onSaved)
        {
            // Opens with the draft's scene name and the category of the outfit matching the
            // draft's scene id. When the lookup finds no category, GetValueOrDefault supplies the
            // enum's default value.
            SaveSceneModal modal = new SaveSceneModal(_languageStore,
                _draftStore.SceneName, null, OutfitLookup.CategoryOf(_outfitStore, _draftStore.SceneId).GetValueOrDefault());
            // Guards against double submission. It is set when a save starts and cleared only on
            // failure so the user can retry; after a success the modal is gone.
            bool saving = false;

            async Task Save(string name, SlotAspect aspect, string overwriteId)
            {
                if (saving) return;
                saving = true;

                // The draft's name is updated only when the save links back to the draft or the
                // draft has no scene id yet; otherwise the draft keeps its current name.
                bool linksDraft = OutfitLookup.SaveLinksDraft(_outfitStore, _draftStore.SceneId, aspect);
                if (linksDraft || _draftStore.SceneId == null) _setDraftName.Execute(name);
                // The thumbnail is a 512×512 PNG of the chosen aspect. With no capture service it
                // is null, and the save still goes ahead.
                byte[] thumbnail = _thumbnailCapture?.CapturePng(512, 512, aspect);
                Result<string> result = await _saveScene.ExecuteAsync(name, thumbnail, overwriteId, aspect, linksDraft, false);
                // On failure the error shows in the still-open modal and the guard is released.
                if (!result.IsSuccess)
                {
                    _logger.LogWarning("[Campaign] Save failed: " + result.Error);
                    modal.ShowError(result.Error);
                    saving = false;
                    return;
                }

                // On success the modal closes, the outfit list reloads so the new entry can
                // appear, and the caller's onSaved continuation runs.
                modal.RemoveFromHierarchy();
                _logger.Log($"[Campaign] Saved '{name}' as {aspect} ({result.Value}).");
                _loadOutfits.ExecuteAsync();
                onSaved?.Invoke();
            }

            // SaveOverwritePrompt hands its callback an outfit match or null. The match's id
            // becomes the overwrite target, and null means a save without an overwrite id.
            modal.Confirmed += (name, aspect) =>
            {
                if (saving) return;
                SaveOverwritePrompt.Run(_view, _languageStore, _outfitStore, name, aspect,
                    match => Save(name, aspect, match?.id), modal, null, _draftStore);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private async void OnScreenshotRequested()
        {
            // Screenshots capture every aspect at 1920×1080. A null result means no capture
            // service, or no image came back.
            const SlotAspect screenshotAspect = SlotAspect.All;
            byte[] png = _thumbnailCapture?.CapturePng(1920, 1080, screenshotAspect);
            if (png == null)
            {
                _logger.LogWarning("[Campaign] Screenshot failed: no capture available.");
                return;
            }

            // The default file name embeds the local time formatted as yyyyMMdd-HHmmss.
            string defaultName = $"scene-screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            string savedPath = await _fileBrowser.SaveFileAsync(_languageStore.Translate("Save Screenshot"), defaultName, "png", png);
            // A null or empty path from the file browser is treated as the user cancelling.
            if (string.IsNullOrEmpty(savedPath))
            {
                _logger.Log("[Campaign] Screenshot cancelled.");
                return;
            }
            _logger.Log($"[Campaign] Screenshot saved to '{savedPath}'.");
        }

        private void OnFilterRequested()
        {
            _logger.Log("[Campaign] Filter requested (not yet implemented).");
        }

        private void OnEditRequested(CampaignEditRequest request)
        {
            // Requests without a campaign id are ignored. Only characters, stage sets and PostFX
            // can be edited in a builder; any other entity is logged and ignored.
            if (request == null || string.IsNullOrEmpty(request.CampaignId)) return;
            CampaignBuildKind? kind = BuildKindFor(request.Entity);
            if (kind == null)
            {
                _logger.LogWarning($"[Campaign] Build-mode edit not supported for {request.Entity}.");
                return;
            }
            string campaignName = CampaignName(request.CampaignId) ?? _languageStore.Translate("Campaign");
            // With no target id, the user is asked to name a new build. Otherwise the target's
            // stored preset starts loading without being awaited and the builder opens at once,
            // still opening if no preset was found.
            if (string.IsNullOrEmpty(request.TargetId))
            {
                PromptNewBuild(request.CampaignId, campaignName, kind.Value, request.EncounterId);
            }
            else
            {
                EquippableGroupDto preset = EditPreset(request.CampaignId, request.Entity, request.TargetId);
                if (preset != null) _loadOutfit.ExecuteAsync(preset);
                BeginBuild(request.CampaignId, campaignName, kind.Value, request.TargetId, request.TargetName, request.EncounterId);
            }
        }

        private void PromptNewBuild(string campaignId, string campaignName, CampaignBuildKind kind, string encounterId = null)
        {
            // Character is the fallback for both the default name and the title.
            string defaultName;
            switch (kind)
            {
                case CampaignBuildKind.StageSet: defaultName = _store.NextDefaultStageSetName(campaignId); break;
                case CampaignBuildKind.PostFx: defaultName = _store.NextDefaultPostFxName(campaignId); break;
                default: defaultName = _store.NextDefaultCharacterName(campaignId); break;
            }

            string title;
            switch (kind)
            {
                case CampaignBuildKind.StageSet: title = _languageStore.Translate("Name your stage set"); break;
                case CampaignBuildKind.PostFx: title = _languageStore.Translate("Name your PostFX"); break;
                default: title = _languageStore.Translate("Name your character"); break;
            }

            // The default name appears only as a placeholder. The checkbox starts on, so by
            // default the slots of the kind being built are cleared before building.
            NameCampaignModal modal = new NameCampaignModal(_languageStore,
                title: title,
                confirmLabel: _languageStore.Translate("Build"),
                name: "", placeholder: defaultName,
                checkboxLabel: kind == CampaignBuildKind.PostFx
                    ? _languageStore.Translate("Reset current effects")
                    : _languageStore.Translate("Clear current items"),
                checkboxOn: true);
            modal.Confirmed += nameValue =>
            {
                modal.RemoveFromHierarchy();
                if (modal.IsChecked) ClearForNewBuild(kind);
                // A blank or whitespace entry falls back to the placeholder name.
                string name = string.IsNullOrWhiteSpace(nameValue) ? defaultName : nameValue;
                BeginBuild(campaignId, campaignName, kind, null, name, encounterId);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>
        /// Same mapping as OnClearCategoryRequested, but keyed by build kind.
        /// </summary>
        private void ClearForNewBuild(CampaignBuildKind kind)
        {
            switch (kind)
            {
                case CampaignBuildKind.Character:
                    _sceneGear.ClearCategory(SlotAspect.Character);
                    break;
                case CampaignBuildKind.StageSet:
                    _sceneGear.ClearCategory(SlotAspect.Set);
                    break;
                case CampaignBuildKind.PostFx:
                    _resetPostEffects.Execute();
                    break;
            }
        }

        /// <summary>
        /// Order matters. First the draft scene is reset to the target name. Next the build session
        /// records the campaign, target, encounter and current selection, which the constructor's
        /// ConsumeReturn later hands back. Last the builder screen is shown.
        /// </summary>
        private void BeginBuild(string campaignId, string campaignName, CampaignBuildKind kind, string targetId, string targetName, string encounterId = null)
        {
            _selectDraftScene.Execute(null, targetName);
            // Null when the encounter id is null or not found, and the session then gets a null
            // encounter name.
            string encounterName = FindEncounter(campaignId, encounterId)?.name;
            _campaignBuild.Begin(campaignId, campaignName, kind, targetId, targetName, encounterId, encounterName, _selection);

            switch (kind)
            {
                case CampaignBuildKind.Character:
                    _builderEntry.Request(SlotAspect.Person);
                    _router.Show(ScreenId.CharacterBuilder, true);
                    break;
                case CampaignBuildKind.StageSet:
                    _builderEntry.Request(SlotAspect.Location);
                    _router.Show(ScreenId.SetBuilder, true);
                    break;
                // PostFX opens its builder without a builder-entry request.
                case CampaignBuildKind.PostFx:
                    _router.Show(ScreenId.PostEffectsBuilder, true);
                    break;
            }
        }

        /// <summary>
        /// Maps editable entities to build kinds. Any other entity gives null, which callers treat
        /// as not buildable.
        /// </summary>
        private static CampaignBuildKind? BuildKindFor(CampaignEntity entity)
        {
            switch (entity)
            {
                case CampaignEntity.Character: return CampaignBuildKind.Character;
                case CampaignEntity.Location: return CampaignBuildKind.StageSet;
                case CampaignEntity.PostFx: return CampaignBuildKind.PostFx;
                default: return null;
            }
        }

        private void OnAddCampaignRequested()
        {
            // The next default campaign name is only a placeholder; the name the user typed goes
            // to AddCampaign directly.
            NameCampaignModal modal = new NameCampaignModal(_languageStore,
                name: "", placeholder: _store.NextDefaultCampaignName());
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                _edit.AddCampaign(name);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void PromptAddEncounter(string campaignId, string chapterId)
        {
            NameCampaignModal modal = new NameCampaignModal(_languageStore,
                title: _languageStore.Translate("Name your encounter"),
                name: "", placeholder: _store.NextDefaultEncounterName(campaignId));
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                // The new encounter goes into the chapter id from the request, which may be null.
                _edit.AddEncounter(campaignId, name, chapterId);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void OnCopyRequested(CampaignCopyRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.CampaignId)) return;
            // An encounter id makes this a copy of that encounter; otherwise the whole campaign is
            // copied. Placeholders come from the store's copy-name helpers.
            bool isEncounter = request.EncounterId != null;
            NameCampaignModal modal = new NameCampaignModal(_languageStore,
                title: isEncounter
                    ? _languageStore.Translate("Name your copy of the encounter")
                    : _languageStore.Translate("Name your copy of the campaign"),
                confirmLabel: _languageStore.Translate("Copy"),
                name: "",
                placeholder: isEncounter
                    ? _store.DefaultEncounterCopyName(request.CampaignId, request.EncounterId)
                    : _store.DefaultCampaignCopyName(request.CampaignId));
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                if (isEncounter) _edit.CopyEncounter(request.CampaignId, request.EncounterId, name);
                else _edit.CopyCampaign(request.CampaignId, name);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void PromptAddChapter(string campaignId)
        {
            // Same flow as PromptAddEncounter, at campaign level.
            NameCampaignModal modal = new NameCampaignModal(_languageStore,
                title: _languageStore.Translate("Name your chapter"),
                name: "", placeholder: _store.NextDefaultChapterName(campaignId));
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                _edit.AddChapter(campaignId, name);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void OnImportRequested(CampaignAddRequest request)
        {
            // Only characters, stage sets and PostFX have import sources; other entities are
            // logged and ignored.
            if (request == null) return;
            switch (request.Entity)
            {
                case CampaignEntity.Character:
                case CampaignEntity.Location:
                case CampaignEntity.PostFx:
                    OpenImportPicker(request);
                    break;
                default:
                    _logger.Log($"[Campaign] {request.Entity} has no import library.");
                    break;
            }
        }

        private void OpenImportPicker(CampaignAddRequest request)
        {
            // Each tab's builder fills this map with card id to action while it builds its groups.
            Dictionary<string, Action> cardPicks = new Dictionary<string, Action>();
            List<(string Title, Func<Dictionary<string, Action>, IReadOnlyList<LibraryGroup>> Build)> sources = new List<(string, Func<Dictionary<string, Action>, IReadOnlyList<LibraryGroup>>)>();
            // The "This Campaign" tab exists only for encounter-scoped requests, so tab indices
            // shift with it. Tabs follow the order of sources.
            if (request.EncounterId != null)
                sources.Add((_languageStore.Translate("This Campaign"), picks => RosterImportGroups(request, picks)));
            sources.Add((_languageStore.Translate("Main Library"), picks => LibraryImportGroups(request, picks)));
            sources.Add((_languageStore.Translate("Other Campaigns"), picks => OtherCampaignImportGroups(request, picks)));

            ImportLibraryModal modal = new ImportLibraryModal(_languageStore,
                CampaignName(request.CampaignId) ?? _languageStore.Translate("Campaign"),
                _languageStore.Translate(SectionLabel(request.Entity)),
                _imageLoader);
            modal.SetTabs(sources.ConvertAll(source => source.Title));

            void Populate()
            {
                // Clearing first means a pick can run only an action from the tab now shown.
                cardPicks.Clear();
                modal.SetGroups(sources[modal.SelectedTab].Build(cardPicks));
            }

            modal.TabSelected += _ => Populate();
            // The open picker rebuilds when the campaign store or outfit store raises Changed.
            // Both handlers are detached once the modal leaves the panel, so a removed modal stops
            // being rebuilt.
            _store.Changed += Populate;
            _outfitStore.Changed += Populate;
            modal.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                _store.Changed -= Populate;
                _outfitStore.Changed -= Populate;
            });
            modal.Picked += card =>
            {
                // The modal closes before the pick runs. A card id with no registered action does
                // nothing.
                modal.RemoveFromHierarchy();
                if (cardPicks.TryGetValue(card.Id, out Action pick)) pick();
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.ShowSidebarOverlay(modal);
            // The first fill happens after the overlay is shown. The outfit reload then runs
            // without being awaited.
            Populate();
            _loadOutfits.ExecuteAsync();
        }

        // This campaign's roster - add one of its items to the encounter
        private IReadOnlyList<LibraryGroup> RosterImportGroups(CampaignAddRequest request, Dictionary<string, Action> picks)
        {
            List<LibraryCard> inCampaign = RosterCards(request.CampaignId, request.Entity, _languageStore.Translate(SectionLabel(request.Entity)));
            foreach (LibraryCard card in inCampaign)
            {
                string itemId = card.Id;
                // Roster card ids are the items' own ids and double as pick keys.
                picks[itemId] = () => AddRosterItemToEncounter(request, itemId);
            }

            // The create card comes first, then the roster cards, all in one untitled group.
            List<LibraryCard> cards = new List<LibraryCard>
            {
                new LibraryCard { Id = CreateCardId, Title = _languageStore.Translate(CreateCardTitle(request.Entity)), IsCreate = true }
            };
            cards.AddRange(inCampaign);
            picks[CreateCardId] = () => CreateForEncounter(request);

            return new[] { new LibraryGroup { Cards = cards } };
        }

        /// <summary>
        /// Returns a text key that callers pass through Translate; Character is the fallback.
        /// </summary>
        private static string CreateCardTitle(CampaignEntity entity)
        {
            switch (entity)
            {
                case CampaignEntity.Location: return Localizable.Text("New Stage Set");
                case CampaignEntity.PostFx: return Localizable.Text("New PostFX");
                default: return Localizable.Text("New Character");
            }
        }

        private void CreateForEncounter(CampaignAddRequest request)
        {
            // Non-buildable entities do nothing. Otherwise this runs the same naming prompt as a
            // new edit, keeping the encounter id so the build is tied to that encounter.
            CampaignBuildKind? kind = BuildKindFor(request.Entity);
            if (kind == null) return;
            PromptNewBuild(request.CampaignId, CampaignName(request.CampaignId) ?? _languageStore.Translate("Campaign"),
                kind.Value, request.EncounterId);
        }

        private void AddRosterItemToEncounter(CampaignAddRequest request, string itemId)
        {
            // Adds an existing roster item of this campaign to the request's encounter by id;
            // other entities are ignored.
            switch (request.Entity)
            {
                case CampaignEntity.Character:
                    _edit.AddEncounterCharacterFromCampaign(request.CampaignId, request.EncounterId, itemId);
                    break;
                case CampaignEntity.Location:
                    _edit.AddEncounterStageSetFromCampaign(request.CampaignId, request.EncounterId, itemId);
                    break;
                case CampaignEntity.PostFx:
                    _edit.AddEncounterPostFxFromCampaign(request.CampaignId, request.EncounterId, itemId);
                    break;
            }
        }

        // Library of outfits - import a saved outfit - apply only one scoped import
        private IReadOnlyList<LibraryGroup> LibraryImportGroups(CampaignAddRequest request, Dictionary<string, Action> picks)
        {
            // Sorting example: with scope Set, an outfit whose effective category is Set goes to
            // the first group, category Scene to Scenes, and category All to FaeScapes. An outfit
            // of category Character is skipped. Every kept outfit must also have content within
            // the scope.
            SlotAspect scope = ImportScopeFor(request.Entity);
            List<LibraryCard> inScope = new List<LibraryCard>();
            List<LibraryCard> faeScapes = new List<LibraryCard>();
            List<LibraryCard> scenes = new List<LibraryCard>();

            foreach (EquippableGroupDto outfit in _outfitStore.Outfits)
            {
                // Outfits without an id are skipped, because the id is both the card id and the
                // pick key.
                if (string.IsNullOrEmpty(outfit.id)) continue;
                SlotAspect category = OutfitContent.EffectiveCategory(outfit);
                List<LibraryCard> destination = category == scope ? inScope
                    : category == SlotAspect.Scene ? scenes
                    : category == SlotAspect.All ? faeScapes : null;
                if (destination == null || !OutfitContentReader.HasContent(outfit, scope)) continue;

                picks[outfit.id] = () => ImportLibraryItem(request, outfit, scope);
                destination.Add(new LibraryCard
                {
                    Id = outfit.id,
                    Title = outfit.name,
                    Subtitle = OutfitContent.ContentLabel(_languageStore, outfit),
                    IconUrl = outfit.url
                });
            }

            // Returns three groups in this fixed order, even when some are empty.
            return new[]
            {
                new LibraryGroup { Title = _languageStore.Translate(ImportSectionTitle(request.Entity)), Cards = inScope },
                new LibraryGroup { Title = _languageStore.Translate("FaeScapes"), Cards = faeScapes },
                new LibraryGroup { Title = _languageStore.Translate("Scenes"), Cards = scenes }
            };
        }

        // Other campaigns - copy a single item from another campaign
        private IReadOnlyList<LibraryGroup> OtherCampaignImportGroups(CampaignAddRequest request, Dictionary<string, Action> picks)
        {
            // Builds one collapsible group per other campaign, keyed by campaign id, with
            // empty-state text for campaigns that have no items of this entity.
            List<LibraryGroup> groups = new List<LibraryGroup>();
            foreach (CampaignSummaryDto campaign in _store.Campaigns)
            {
                if (campaign.id == request.CampaignId) continue;
                List<LibraryCard> cards = new List<LibraryCard>();
                foreach (ICampaignItem item in RosterItems(campaign, request.Entity))
                {
                    // Pick keys combine the campaign id and item id, for example "c2/x9". Equal
                    // item ids in two campaigns therefore keep separate actions.
                    string key = campaign.id + "/" + item.id;
                    picks[key] = () => CopyIntoEncounter(request, item);
                    cards.Add(new LibraryCard { Id = key, Title = item.name, Subtitle = campaign.name, IconUrl = item.icon_url });
                }
                groups.Add(new LibraryGroup
                {
                    Key = campaign.id,
                    Title = campaign.name,
                    Cards = cards,
                    Collapsible = true,
                    EmptyText = _languageStore.Translate(ImportEmptyText(request.Entity))
                });
            }
            return groups;
        }

        /// <summary>
        /// Character imports use the person and equipment lists, stage sets use the location and
        /// effect lists, and PostFX uses the settings that differ from defaults. The scoped preset
        /// is stored with the import, while the name and icon come from the full outfit.
        /// </summary>
        private void ImportLibraryItem(CampaignAddRequest request, EquippableGroupDto outfit, SlotAspect scope)
        {
            // Import only what is needed
            EquippableGroupDto scoped = OutfitContentReader.ScopedTo(outfit, scope);
            (List<CampaignItemDto> personItems, List<CampaignItemDto> equipmentItems, List<CampaignItemDto> locationItems, List<CampaignItemDto> effectItems) = ExtractItems(scoped);
            switch (request.Entity)
            {
                case CampaignEntity.Character:
                    _edit.ImportCharacter(request.CampaignId, request.EncounterId, outfit.name, outfit.url, personItems, equipmentItems, scoped);
                    break;
                case CampaignEntity.Location:
                    _edit.ImportLocation(request.CampaignId, request.EncounterId, outfit.name, outfit.url, locationItems, effectItems, scoped);
                    break;
                case CampaignEntity.PostFx:
                    _edit.ImportPostFx(request.CampaignId, request.EncounterId, outfit.name, outfit.url, ExtractPostFxSettings(scoped), scoped);
                    break;
            }
        }

        private void CopyIntoEncounter(CampaignAddRequest request, ICampaignItem item)
        {
            // Copies reuse the source item's own lists and preset, so no extraction is needed;
            // other item types are ignored.
            switch (item)
            {
                case CampaignCharacterDto character:
                    _edit.ImportCharacter(request.CampaignId, request.EncounterId,
                        character.name, character.icon_url, character.person, character.equipment, character.preset);
                    break;
                case CampaignLocationDto location:
                    _edit.ImportLocation(request.CampaignId, request.EncounterId,
                        location.name, location.icon_url, location.location, location.effects, location.preset);
                    break;
                case CampaignPostFxDto postFx:
                    _edit.ImportPostFx(request.CampaignId, request.EncounterId,
                        postFx.name, postFx.icon_url, postFx.settings, postFx.preset);
                    break;
            }
        }

        /// <summary>
        /// The scope both sorts library cards and trims the imported preset; Character is the
        /// fallback.
        /// </summary>
        private static SlotAspect ImportScopeFor(CampaignEntity entity)
        {
            switch (entity)
            {
                case CampaignEntity.Location: return SlotAspect.Set;
                case CampaignEntity.PostFx: return SlotAspect.PostFX;
                default: return SlotAspect.Character;
            }
        }

        /// <summary>
        /// Returns text keys that callers translate; Character is the fallback.
        /// </summary>
        private static string ImportSectionTitle(CampaignEntity entity)
        {
            switch (entity)
            {
                case CampaignEntity.Location: return Localizable.Text("Stage Sets");
                case CampaignEntity.PostFx: return Localizable.Text("PostFX");
                default: return Localizable.Text("Characters");
            }
        }

        /// <summary>
        /// Empty-state keys for the other-campaign groups; callers translate them.
        /// </summary>
        private static string ImportEmptyText(CampaignEntity entity)
        {
            switch (entity)
            {
                case CampaignEntity.Location: return Localizable.Text("No stage sets in this campaign.");
                case CampaignEntity.PostFx: return Localizable.Text("No PostFX in this campaign.");
                default: return Localizable.Text("No characters in this campaign.");
            }
        }

        /// <summary>
        /// A missing campaign gives an empty list. Each card's subtitle is the section label passed
        /// in.
        /// </summary>
        private List<LibraryCard> RosterCards(string campaignId, CampaignEntity entity, string section)
        {
            List<LibraryCard> cards = new List<LibraryCard>();
            CampaignSummaryDto campaign = FindCampaign(campaignId);
            if (campaign == null) return cards;
            foreach (ICampaignItem item in RosterItems(campaign, entity))
            {
                cards.Add(new LibraryCard { Id = item.id, Title = item.name, Subtitle = section, IconUrl = item.icon_url });
            }
            return cards;
        }

        /// <summary>
        /// Null lists and unlisted entities give an empty sequence, so callers can iterate without
        /// null checks.
        /// </summary>
        private static IEnumerable<ICampaignItem> RosterItems(CampaignSummaryDto campaign, CampaignEntity entity)
        {
            IEnumerable<ICampaignItem> items = entity switch
            {
                CampaignEntity.Character => campaign.characters,
                CampaignEntity.Location => campaign.locations,
                CampaignEntity.PostFx => campaign.post_fx,
                _ => null
            };
            return items ?? Array.Empty<ICampaignItem>();
        }

        private CampaignSummaryDto FindCampaign(string campaignId)
        {
            foreach (CampaignSummaryDto campaign in _store.Campaigns)
                if (campaign.id == campaignId) return campaign;
            return null;
        }

        /// <summary>
        /// Returns the target item's stored preset. It gives null when the target id, campaign or
        /// item is missing, or when the entity has no preset list here.
        /// </summary>
        private EquippableGroupDto EditPreset(string campaignId, CampaignEntity entity, string targetId)
        {
            if (string.IsNullOrEmpty(targetId)) return null;
            CampaignSummaryDto campaign = FindCampaign(campaignId);
            if (campaign == null) return null;

            switch (entity)
            {
                case CampaignEntity.Character:
                    foreach (CampaignCharacterDto character in campaign.characters ?? Array.Empty<CampaignCharacterDto>())
                        if (character.id == targetId) return character.preset;
                    break;
                case CampaignEntity.Location:
                    foreach (CampaignLocationDto location in campaign.locations ?? Array.Empty<CampaignLocationDto>())
                        if (location.id == targetId) return location.preset;
                    break;
                case CampaignEntity.PostFx:
                    foreach (CampaignPostFxDto postFx in campaign.post_fx ?? Array.Empty<CampaignPostFxDto>())
                        if (postFx.id == targetId) return postFx.preset;
                    break;
            }
            return null;
        }

        /// <summary>
        /// Labels every entity kind, with "Library" as the fallback; callers translate the result.
        /// </summary>
        private static string SectionLabel(CampaignEntity entity)
        {
            switch (entity)
            {
                case CampaignEntity.Character: return Localizable.Text("Characters");
                case CampaignEntity.Location: return Localizable.Text("Stage Set");
                case CampaignEntity.Person: return Localizable.Text("Person");
                case CampaignEntity.Equipment: return Localizable.Text("Equipment");
                case CampaignEntity.LocationPiece: return Localizable.Text("Location");
                case CampaignEntity.Effect: return Localizable.Text("Effects");
                case CampaignEntity.PostFx: return Localizable.Text("PostFX");
                default: return Localizable.Text("Library");
            }
        }

        // Pull the imported item types from an outfit's saved auras
        private (List<CampaignItemDto> PersonItems, List<CampaignItemDto> EquipmentItems, List<CampaignItemDto> LocationItems, List<CampaignItemDto> EffectItems) ExtractItems(EquippableGroupDto preset)
        {
            List<CampaignItemDto> personItems = new List<CampaignItemDto>();
            List<CampaignItemDto> equipmentItems = new List<CampaignItemDto>();
            List<CampaignItemDto> locationItems = new List<CampaignItemDto>();
            List<CampaignItemDto> effectItems = new List<CampaignItemDto>();
            // A null preset or missing saved_auras gives four empty lists.
            if (preset?.saved_auras != null)
            {
                foreach (KeyValuePair<string, List<EquippableDto>> entry in preset.saved_auras)
                {
                    if (entry.Key == "postfx") continue; // not a campaign item type
                    if (entry.Value == null) continue;
                    // Keys are kebab-case slot names. Unknown names and slots without a base
                    // aspect are skipped.
                    Slot? slot = SlotRegistry.FromKebab(entry.Key);
                    if (slot == null) continue;

                    SlotAspect? aspect = SlotRegistry.BaseAspectOf(slot.Value);
                    if (aspect == null) continue;

                    foreach (EquippableDto equippable in entry.Value)
                    {
                        // Only items found in user content or the inventory are kept; null entries
                        // and unknown ids are dropped.
                        InventoryItemDto item = FindInventoryItem(equippable?.item_id);
                        if (item == null) continue;

                        CampaignItemDto dto = new CampaignItemDto
                        {
                            name = item.name,
                            icon_url = item.icon_url,
                            item_id = item.id
                        };
                        // Aspects other than these four are dropped, because the switch has no
                        // default.
                        switch (aspect.Value)
                        {
                            case SlotAspect.Person: personItems.Add(dto); break;
                            case SlotAspect.Equipment: equipmentItems.Add(dto); break;
                            case SlotAspect.Location: locationItems.Add(dto); break;
                            case SlotAspect.Environment: effectItems.Add(dto); break;
                        }
                    }
                }
            }
            return (personItems, equipmentItems, locationItems, effectItems);
        }

        private InventoryItemDto FindInventoryItem(string id)
        {
            // Null or empty ids return null. User content is searched first, so an id present in
            // both sources resolves to the user-content item.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (InventoryItemDto item in _userContentStore.Items) if (item.id == id) return item;
            foreach (InventoryItemDto item in _inventoryStore.Items) if (item.id == id) return item;
            return null;
        }

        // The PostFX effects a preset changes from their defaults
        private static List<CampaignPostFxSettingDto> ExtractPostFxSettings(EquippableGroupDto preset)
        {
            List<CampaignPostFxSettingDto> settings = new List<CampaignPostFxSettingDto>();
            // Only the first entry of the "postfx" list is read. With no such entry, or no
            // settings on it, the result is empty.
            if (preset?.saved_auras == null
                || !preset.saved_auras.TryGetValue("postfx", out List<EquippableDto> postFx)
                || postFx == null || postFx.Count == 0 || postFx[0]?.settings == null)
            {
                return settings;
            }

            PostFxSettingsDto values = postFx[0].settings;
            // Each effect is listed once if any of its fields differs from its default. The value
            // shown is its intensity, even when a different field caused the change.
            ColorAdjustmentsState color = values.color, colorDefault = ColorAdjustmentsState.Default;
            if (!ColorsEqual(color.ColorFilter, colorDefault.ColorFilter) || Changed(color.Intensity, colorDefault.Intensity)
                || Changed(color.Contrast, colorDefault.Contrast) || Changed(color.Exposure, colorDefault.Exposure)
                || Changed(color.Saturation, colorDefault.Saturation) || color.Tonemapping != colorDefault.Tonemapping)
                settings.Add(Effect("Color", color.Intensity));

            BloomState bloom = values.bloom, bloomDefault = BloomState.Default;
            if (Changed(bloom.Intensity, bloomDefault.Intensity) || Changed(bloom.Threshold, bloomDefault.Threshold)
                || !ColorsEqual(bloom.Tint, bloomDefault.Tint) || Changed(bloom.Scatter, bloomDefault.Scatter)
                || Changed(bloom.DirtIntensity, bloomDefault.DirtIntensity))
                settings.Add(Effect("Bloom", bloom.Intensity));

            DistortionState distortion = values.distortion, distortionDefault = DistortionState.Default;
            if (Changed(distortion.Intensity, distortionDefault.Intensity) || Changed(distortion.CenterOffsetX, distortionDefault.CenterOffsetX)
                || Changed(distortion.CenterOffsetY, distortionDefault.CenterOffsetY) || Changed(distortion.Scale, distortionDefault.Scale)
                || Changed(distortion.Blur, distortionDefault.Blur) || distortion.FollowFace != distortionDefault.FollowFace)
                settings.Add(Effect("Distortion", distortion.Intensity));

            VignetteState vignette = values.vignette, vignetteDefault = VignetteState.Default;
            if (Changed(vignette.Intensity, vignetteDefault.Intensity) || Changed(vignette.Smoothness, vignetteDefault.Smoothness)
                || vignette.Rounded != vignetteDefault.Rounded || !ColorsEqual(vignette.Color, vignetteDefault.Color))
                settings.Add(Effect("Vignette", vignette.Intensity));

            return settings;
        }

        /// <summary>
        /// Tolerance of 0.0001: 0.50005 against 0.5 counts as unchanged, while 0.5002 counts as
        /// changed.
        /// </summary>
        private static bool Changed(float v, float d) => Math.Abs(v - d) > 0.0001f;

        /// <summary>
        /// Formats with at most two decimals in the invariant culture, so 0.756 becomes "Intensity
        /// 0.76" and 1 becomes "Intensity 1".
        /// </summary>
        private static CampaignPostFxSettingDto Effect(string name, float intensity) =>
            new CampaignPostFxSettingDto { label = name, value = "Intensity " + intensity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) };

        /// <summary>
        /// Colors match when every channel is within 0.001, a looser tolerance than Changed uses.
        /// </summary>
        private static bool ColorsEqual(Rgba a, Rgba b) =>
            Math.Abs(a.R - b.R) < 0.001f && Math.Abs(a.G - b.G) < 0.001f && Math.Abs(a.B - b.B) < 0.001f && Math.Abs(a.A - b.A) < 0.001f;

        private void OnAddRequested(CampaignAddRequest request)
        {
            // Characters, stage sets and nested items are added directly, while encounters and
            // chapters first ask for a name. Nested kinds use ParentId, and PostFX is added at
            // campaign level with no encounter id.
            if (request == null) return;
            switch (request.Entity)
            {
                case CampaignEntity.Character:
                    _edit.AddCharacter(request.CampaignId, request.EncounterId);
                    break;
                case CampaignEntity.Location:
                    _edit.AddLocation(request.CampaignId, request.EncounterId);
                    break;
                case CampaignEntity.Encounter:
                    PromptAddEncounter(request.CampaignId, request.ChapterId);
                    break;
                case CampaignEntity.Chapter:
                    PromptAddChapter(request.CampaignId);
                    break;
                case CampaignEntity.Person:
                    _edit.AddPerson(request.CampaignId, request.ParentId);
                    break;
                case CampaignEntity.Equipment:
                    _edit.AddEquipment(request.CampaignId, request.ParentId);
                    break;
                case CampaignEntity.LocationPiece:
                    _edit.AddLocationPiece(request.CampaignId, request.ParentId);
                    break;
                case CampaignEntity.Effect:
                    _edit.AddEffect(request.CampaignId, request.ParentId);
                    break;
                case CampaignEntity.PostFx:
                    _edit.AddPostFx(request.CampaignId);
                    break;
            }
        }

        private void OnRemoveRequested(CampaignRemoveRequest request)
        {
            if (request == null) return;
            // A missing name becomes a translated "this item". Encounters get a plain question,
            // and chapters mention how many encounters go with them. Other items say "from the
            // encounter" or "from the campaign", depending on EncounterId.
            string itemName = string.IsNullOrEmpty(request.ItemName)
                ? _languageStore.Translate("this item")
                : request.ItemName;
            string question = request.Entity switch
            {
                CampaignEntity.Encounter => _languageStore.Translate("Are you sure you want to remove \"{0}\"?", itemName),
                CampaignEntity.Chapter => ChapterRemoveMessage(request, itemName),
                _ => request.EncounterId != null
                    ? _languageStore.Translate("Are you sure you want to remove \"{0}\" from the encounter?", itemName)
                    : _languageStore.Translate("Are you sure you want to remove \"{0}\" from the campaign?", itemName)
            };
            ConfirmModal modal = new ConfirmModal(question, _languageStore.Translate("Yes"), _languageStore.Translate("No"));
            modal.Confirmed += () => { modal.RemoveFromHierarchy(); Remove(request); };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private string ChapterRemoveMessage(CampaignRemoveRequest request, string name)
        {
            // Example: for a chapter holding 3 encounters, the question asks to remove the chapter
            // "and its 3 encounters".
            int count = ChapterEncounters(request.CampaignId, request.ItemId).Count;
            if (count == 0) return _languageStore.Translate("Are you sure you want to remove \"{0}\"?", name);
            if (count == 1) return _languageStore.Translate("Are you sure you want to remove \"{0}\" and its encounter?", name);
            return _languageStore.Translate("Are you sure you want to remove \"{0}\" and its {1} encounters?", name, count);
        }

        private List<string> ChapterEncounters(string campaignId, string chapterId)
        {
            // Returns the ids of encounters whose chapter_id matches. It is empty when the
            // campaign, its encounter list or the chapter id is missing.
            List<string> ids = new List<string>();
            IReadOnlyList<EncounterDto> encounters = FindCampaign(campaignId)?.encounters;
            if (encounters == null || string.IsNullOrEmpty(chapterId)) return ids;
            foreach (EncounterDto encounter in encounters)
                if (encounter.chapter_id == chapterId) ids.Add(encounter.id);
            return ids;
        }

        private void OnNotesSaved(CampaignNotesRequest request)
        {
            // Requests without a campaign id are dropped; the notes pass through unchanged.
            if (request == null || string.IsNullOrEmpty(request.CampaignId)) return;
            _edit.SetCampaignNotes(request.CampaignId, request.Notes);
        }

        private void OnEncounterDetailsSaved(EncounterDetailsRequest request)
        {
            // Requests without a campaign id are dropped; name, description and notes are passed
            // as received.
            if (request == null || string.IsNullOrEmpty(request.CampaignId)) return;
            _edit.SetEncounterDetails(request.CampaignId, request.EncounterId, request.Name, request.Description, request.Notes);
        }

        private void OnChapterDetailsSaved(ChapterDetailsRequest request)
        {
            // Requests without a campaign id are dropped; name, description and notes are passed
            // as received.
            if (request == null || string.IsNullOrEmpty(request.CampaignId)) return;
            _edit.SetChapterDetails(request.CampaignId, request.ChapterId, request.Name, request.Description, request.Notes);
        }

        private void OnTreeItemMoved(TreeMoveRequest request)
        {
            // Requests without a campaign id are dropped, even for campaign moves, which do not
            // pass that id on. Encounter moves also carry a chapter id; other node kinds are
            // ignored.
            if (request == null || string.IsNullOrEmpty(request.CampaignId)) return;
            switch (request.Kind)
            {
                case CampaignNodeKind.Campaign:
                    _edit.MoveCampaign(request.ItemId, request.BeforeId);
                    break;
                case CampaignNodeKind.Chapter:
                    _edit.MoveChapter(request.CampaignId, request.ItemId, request.BeforeId);
                    break;
                case CampaignNodeKind.Encounter:
                    _edit.MoveEncounter(request.CampaignId, request.ItemId, request.ChapterId, request.BeforeId);
                    break;
            }
        }

        private void OnEncounterItemMoved(EncounterMoveRequest request)
        {
            // Requests without a campaign id are dropped. From and To go straight to the move for
            // the entity; other entities are ignored.
            if (request == null || string.IsNullOrEmpty(request.CampaignId)) return;
            switch (request.Entity)
            {
                case CampaignEntity.Character:
                    _edit.MoveEncounterCharacter(request.CampaignId, request.EncounterId, request.From, request.To);
                    break;
                case CampaignEntity.Location:
                    _edit.MoveEncounterStageSet(request.CampaignId, request.EncounterId, request.From, request.To);
                    break;
                case CampaignEntity.PostFx:
                    _edit.MoveEncounterPostFx(request.CampaignId, request.EncounterId, request.From, request.To);
                    break;
            }
        }

        private void OnRenameRequested(CampaignRenameRequest request)
        {
            // Blank or whitespace names are ignored, as are entities outside these five.
            if (request == null || string.IsNullOrWhiteSpace(request.NewName)) return;
            switch (request.Entity)
            {
                case CampaignEntity.Encounter:
                    _edit.RenameEncounter(request.CampaignId, request.ItemId, request.NewName);
                    break;
                case CampaignEntity.Chapter:
                    _edit.RenameChapter(request.CampaignId, request.ItemId, request.NewName);
                    break;
                case CampaignEntity.Character:
                    _edit.RenameCharacter(request.CampaignId, request.ItemId, request.NewName);
                    break;
                case CampaignEntity.Location:
                    _edit.RenameLocation(request.CampaignId, request.ItemId, request.NewName);
                    break;
                case CampaignEntity.PostFx:
                    _edit.RenamePostFx(request.CampaignId, request.ItemId, request.NewName);
                    break;
            }
        }

        private void Remove(CampaignRemoveRequest request)
        {
            // If the removed item is selected, or an encounter inside a removed chapter is, the
            // selection moves up before the edit runs. Example: removing the selected encounter
            // selects its campaign node, and removing a selected character selects the
            // all-characters node.
            if (IsSelectedItem(request) || IsSelectedInChapter(request))
                _selection = new CampaignSelection { Kind = ParentKindFor(request.Entity), CampaignId = request.CampaignId };

            switch (request.Entity)
            {
                case CampaignEntity.Character:
                    _edit.RemoveCharacter(request.CampaignId, request.ItemId, request.EncounterId);
                    break;
                case CampaignEntity.Location:
                    _edit.RemoveLocation(request.CampaignId, request.ItemId, request.EncounterId);
                    break;
                case CampaignEntity.Encounter:
                    _edit.RemoveEncounter(request.CampaignId, request.ItemId);
                    break;
                case CampaignEntity.Chapter:
                    _edit.RemoveChapter(request.CampaignId, request.ItemId);
                    break;
                case CampaignEntity.Person:
                    _edit.RemovePerson(request.CampaignId, request.ParentId, request.ItemId);
                    break;
                case CampaignEntity.Equipment:
                    _edit.RemoveEquipment(request.CampaignId, request.ParentId, request.ItemId);
                    break;
                case CampaignEntity.LocationPiece:
                    _edit.RemoveLocationPiece(request.CampaignId, request.ParentId, request.ItemId);
                    break;
                case CampaignEntity.Effect:
                    _edit.RemoveEffect(request.CampaignId, request.ParentId, request.ItemId);
                    break;
                case CampaignEntity.PostFx:
                    // With an encounter id this goes through RemoveEncounterPostFx; otherwise
                    // RemovePostFx acts on the campaign.
                    if (request.EncounterId != null) _edit.RemoveEncounterPostFx(request.CampaignId, request.EncounterId, request.ItemId);
                    else _edit.RemovePostFx(request.CampaignId, request.ItemId);
                    break;
            }
        }

        // The selected node is the item being removed - go back one level
        private bool IsSelectedItem(CampaignRemoveRequest request)
        {
            // Removals scoped to an encounter or a parent item never match the selection, so only
            // top-level nodes are compared.
            if (request.EncounterId != null || request.ParentId != null) return false;
            CampaignNodeKind kind = request.Entity switch
            {
                CampaignEntity.Character => CampaignNodeKind.Character,
                CampaignEntity.Location => CampaignNodeKind.Location,
                CampaignEntity.PostFx => CampaignNodeKind.PostFx,
                CampaignEntity.Encounter => CampaignNodeKind.Encounter,
                CampaignEntity.Chapter => CampaignNodeKind.Chapter,
                _ => CampaignNodeKind.None
            };
            return kind != CampaignNodeKind.None && _selection.Kind == kind
                && _selection.CampaignId == request.CampaignId && _selection.ItemId == request.ItemId;
        }

        // The selected node is an encounter inside the removed chapter
        private bool IsSelectedInChapter(CampaignRemoveRequest request)
        {
            // True only when a chapter is removed while one of its encounters is selected.
            return request.Entity == CampaignEntity.Chapter
                && _selection.Kind == CampaignNodeKind.Encounter
                && _selection.CampaignId == request.CampaignId
                && ChapterEncounters(request.CampaignId, request.ItemId).Contains(_selection.ItemId);
        }

        private static CampaignNodeKind ParentKindFor(CampaignEntity entity)
        {
            // Character, stage set and PostFX go to their "all" list node; everything else goes to
            // the campaign node.
            return entity switch
            {
                CampaignEntity.Character => CampaignNodeKind.AllCharacters,
                CampaignEntity.Location => CampaignNodeKind.AllLocations,
                CampaignEntity.PostFx => CampaignNodeKind.AllPostFx,
                _ => CampaignNodeKind.Campaign
            };
        }

        /// <summary>
        /// Undoes every subscription the constructor made, then shows each hidden item again. The
        /// import picker's own store handlers are detached separately when its modal leaves the
        /// panel.
        /// </summary>
        public void Dispose()
        {
            _view.CampaignActivated -= OnCampaignActivated;
            _view.CampaignListRequested -= OnCampaignListRequested;
            _view.CampaignDeleteRequested -= OnCampaignDeleteRequested;
            _view.CampaignRenameRequested -= OnCampaignRenameRequested;
            _view.NodeSelected -= OnNodeSelected;
            _view.SearchChanged -= OnSearchChanged;
            _view.AddRequested -= OnAddRequested;
            _view.EditRequested -= OnEditRequested;
            _view.ImportRequested -= OnImportRequested;
            _view.RemoveRequested -= OnRemoveRequested;
            _view.RenameRequested -= OnRenameRequested;
            _view.NotesSaved -= OnNotesSaved;
            _view.EncounterDetailsSaved -= OnEncounterDetailsSaved;
            _view.EncounterItemMoved -= OnEncounterItemMoved;
            _view.ChapterDetailsSaved -= OnChapterDetailsSaved;
            _view.TreeItemMoved -= OnTreeItemMoved;
            _view.CopyRequested -= OnCopyRequested;
            _view.ScreenshotRequested -= OnScreenshotRequested;
            _view.BackRequested -= OnBackRequested;
            _view.NewSceneRequested -= OnNewSceneRequested;
            _view.FilterRequested -= OnFilterRequested;
            _view.AddCampaignRequested -= OnAddCampaignRequested;
            _view.PresetLoadRequested -= OnPresetLoadRequested;
            _view.ClearCategoryRequested -= OnClearCategoryRequested;
            _view.ItemVisibilityToggled -= OnItemVisibilityToggled;
            _store.Changed -= RenderFromStore;
            _equipmentStore.Changed -= RefreshActiveItems;
            _postEffectsStore.Changed -= RefreshActiveItems;
            _inventoryStore.Changed -= RefreshActiveItems;
            _userContentStore.Changed -= RefreshActiveItems;
            foreach (string hidden in _hiddenItemIds) _sceneGear.SetItemVisible(hidden, true);
        }
    }
}
