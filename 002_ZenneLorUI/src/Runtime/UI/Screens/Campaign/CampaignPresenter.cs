/*
 * Connects the campaign sidebar view to the campaign, outfit, inventory and draft stores and their
 * use cases. The constructor subscribes one handler per view event plus the campaign store's
 * Changed event, and Dispose removes each of them. Most handlers check their request, sometimes
 * open a modal first, and then make one call on the campaign edit use case; when the store
 * changes, the view is re-rendered from the store's campaigns plus the selection and search query
 * held here. Edit and new-build requests instead start a draft and a campaign build session and
 * route to a builder screen. Before a removal, the selection is moved up a level so it never names
 * a deleted row.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Play;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Campaign
{
    /// <summary>
    /// Drives the Campaign sidebar: creating/renaming/deleting campaigns, viewing their contents, and the
    /// editor-navigation groundwork.
    /// </summary>
    public sealed class CampaignPresenter : IDisposable
    {
        private readonly CampaignView _view;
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
        private readonly ResetPostEffectsUseCase _resetPostEffects;
        private readonly SelectDraftSceneUseCase _selectDraftScene;
        private readonly SceneGearUseCase _sceneGear;
        private readonly BackNavigator _backNavigator;
        private readonly DraftStore _draftStore;
        private readonly StartNewCharacterUseCase _startNewCharacter;
        private readonly SaveSceneUseCase _saveScene;
        private readonly SetDraftNameUseCase _setDraftName;
        private readonly InventoryStore _inventoryStore;
        private readonly UserContentStore _userContentStore;
        private readonly LoadInventoryUseCase _loadInventory;
        /// <summary>
        /// The node the detail pane shows, replaced whole rather than edited in place and passed
        /// into every render. A default-constructed selection is what this presenter uses after
        /// returning to the list or deleting the selected campaign.
        /// </summary>
        private CampaignSelection _selection = new CampaignSelection();
        /// <summary>
        /// Never null: OnSearchChanged turns a null query into an empty string before storing it.
        /// </summary>
        private string _searchQuery = string.Empty;

        /// <summary>
        /// Key of the "New ..." card in the "This Campaign" picker tab. It shares one picks
        /// dictionary with roster item ids, and its action is stored after theirs, so an item with
        /// this same id would have its pick replaced by the create action.
        /// </summary>
        private const string CreateCardId = "+create";
        /// <summary>
        /// Ids of scene items hidden through this sidebar, so Dispose can make each of them visible
        /// again. Being a set, toggling the same item hidden twice records it once.
        /// </summary>
        private readonly HashSet<string> _hiddenItemIds = new HashSet<string>();

        public CampaignPresenter(
            CampaignView view,
            ILogger logger,
            CampaignStore store,
            CampaignEditUseCase edit,
            IThumbnailCapture thumbnailCapture,
            IFileBrowser fileBrowser,
            OutfitStore outfitStore,
            LoadOutfitsUseCase loadOutfits,
            IImageLoader imageLoader,
            ScreenRouter router,
            BuilderEntryIntent builderEntry,
            CampaignBuildSession campaignBuild,
            LoadOutfitUseCase loadOutfit,
            EquipmentStore equipmentStore,
            ResetPostEffectsUseCase resetPostEffects,
            SelectDraftSceneUseCase selectDraftScene,
            SceneGearUseCase sceneGear,
            BackNavigator backNavigator,
            InventoryStore inventoryStore,
            UserContentStore userContentStore,
            LoadInventoryUseCase loadInventory,
            DraftStore draftStore,
            StartNewCharacterUseCase startNewCharacter,
            SaveSceneUseCase saveScene,
            SetDraftNameUseCase setDraftName)
        {
            // The constructor stores every collaborator, then subscribes to the view and the
            // store, starts the loads and renders once; the subscriptions must not be made before
            // the fields they use are set.
            _view = view;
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
            // Each subscription below has a matching unsubscribe in Dispose; a new view event
            // needs an entry in both places, or the view would keep calling into a disposed
            // presenter.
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
            // Edit use case calls that change the campaign store raise Changed, which redraws the
            // sidebar, so most handlers never call RenderFromStore themselves.
            _store.Changed += RenderFromStore;
            // Neither returned task is awaited, so the constructor does not wait for the outfit
            // list or inventory to load.
            _loadOutfits.ExecuteAsync();
            _loadInventory.EnsureLoadedAsync();
            // Draws the current store contents right away instead of waiting for the first Changed
            // event.
            RenderFromStore();
        }

        /// <summary>
        /// Declared async void because it is an event handler; the await below lets the caller
        /// continue before the outfit load finishes.
        /// </summary>
        private async void OnPresetLoadRequested(EquippableGroupDto preset)
        {
            if (preset == null)
            {
                _logger.Log("[Campaign] Selected item has no loadable preset.");
                return;
            }

            // When the preset replaces the whole scene, judged by OutfitContent against the
            // equipment store, a draft named after the preset is selected first, the same call
            // BeginBuild uses to start a fresh draft, so the load lands in it.
            if (Play.OutfitContent.ReplacesWholeScene(preset, _equipmentStore))
            {
                _selectDraftScene.Execute(null, preset.name);
            }

            // A failed load is only logged as a warning; nothing is shown in the view.
            Result<bool> result = await _loadOutfit.ExecuteAsync(preset);
            if (!result.IsSuccess)
            {
                _logger.LogWarning("[Campaign] Load preset failed: " + result.Error);
            }
        }

        /// <summary>
        /// Maps a section header's clear action onto the scene gear; any other node kind is
        /// ignored.
        /// </summary>
        private void OnClearCategoryRequested(CampaignNodeKind section)
        {
            switch (section)
            {
                case CampaignNodeKind.AllCharacters:
                    _sceneGear.ClearCategory(SlotAspect.Character);
                    break;
                case CampaignNodeKind.AllLocations:
                    _sceneGear.ClearCategory(SlotAspect.Scene);
                    break;
                case CampaignNodeKind.AllPostFx:
                    // The PostFX section has no slot category to clear, so it resets every effect
                    // instead.
                    _resetPostEffects.Execute();
                    break;
            }
        }

        /// <summary>
        /// The view reports "hidden", while the scene gear takes "visible", hence the negation on
        /// the next line.
        /// </summary>
        private void OnItemVisibilityToggled(string itemId, bool hidden)
        {
            _sceneGear.SetItemVisible(itemId, !hidden);
            // The set tracks what is currently hidden from here; removing an id that was never
            // added does nothing.
            if (hidden)
            {
                _hiddenItemIds.Add(itemId);
            }
            else
            {
                _hiddenItemIds.Remove(itemId);
            }
        }

        /// <summary>
        /// A fresh view state is built on each call: campaigns and the active id come from the
        /// store, selection and search from this presenter, so a change to either local field shows
        /// only after this runs again.
        /// </summary>
        private void RenderFromStore()
        {
            _view.Render(new CampaignViewState
            {
                Campaigns = _store.Campaigns,
                ActiveCampaignId = _store.ActiveCampaignId,
                Selection = _selection,
                SearchQuery = _searchQuery,
            });
        }

        private void OnCampaignActivated(string campaignId)
        {
            // The selection is set before the branch so whichever path leads to the next render,
            // it shows the campaign node.
            _selection = new CampaignSelection
            {
                Kind = CampaignNodeKind.Campaign,
                CampaignId = campaignId,
            };
            // Re-activating the campaign that is already active only redraws; otherwise nothing is
            // rendered here and the new selection appears on the next render, such as one
            // triggered by the store's Changed event.
            if (_store.ActiveCampaignId == campaignId)
            {
                RenderFromStore();
                return;
            }

            _edit.SelectActive(campaignId);
        }

        private void OnCampaignListRequested()
        {
            // Clears the selection before releasing the active campaign, so the render that
            // follows shows no node selected.
            _selection = new CampaignSelection();
            _edit.ReleaseActive();
        }

        private void OnCampaignDeleteRequested(string campaignId)
        {
            // Requests without a campaign id are ignored before any modal is opened.
            if (string.IsNullOrEmpty(campaignId))
            {
                return;
            }

            // A campaign id the store no longer lists still gets a readable prompt, with generic
            // wording in place of the name.
            string name = CampaignName(campaignId) ?? "this campaign";
            var modal = new ConfirmModal(
                "Are you sure you want to delete \"" + name + "\"?",
                confirmLabel: "Delete",
                cancelLabel: "Cancel");
            // Both outcomes detach the modal first; the lambda captures campaignId, so the confirm
            // acts on the campaign chosen when the modal opened.
            modal.Confirmed += () =>
            {
                modal.RemoveFromHierarchy();
                // Deleting the campaign being viewed clears the selection before removal, so the
                // render that follows cannot point at a campaign that is gone.
                if (_selection.CampaignId == campaignId)
                {
                    _selection = new CampaignSelection();
                }

                _edit.RemoveCampaign(campaignId);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void OnCampaignRenameRequested(string campaignId, string newName)
        {
            // A missing id or an empty or whitespace-only name is dropped; any other name is
            // passed on exactly as typed.
            if (string.IsNullOrEmpty(campaignId) || string.IsNullOrWhiteSpace(newName))
            {
                return;
            }

            _edit.RenameCampaign(campaignId, newName);
        }

        /// <summary>
        /// Linear scan of the store's summaries; returns the first matching name, or null when none
        /// matches, which callers replace with a fallback label such as "Campaign".
        /// </summary>
        private string CampaignName(string campaignId)
        {
            foreach (CampaignSummaryDto campaign in _store.Campaigns)
            {
                if (campaign.id == campaignId)
                {
                    return campaign.name;
                }
            }

            return null;
        }

        private void OnNodeSelected(CampaignSelection selection)
        {
            // A null selection from the view is stored as an empty one, keeping _selection
            // non-null for the checks in Remove.
            _selection = selection ?? new CampaignSelection();
            RenderFromStore();
        }

        private void OnSearchChanged(string query)
        {
            // Storing the query and rendering is all search does here; how the query filters is up
            // to the view.
            _searchQuery = query ?? string.Empty;
            RenderFromStore();
        }

        private void OnBackRequested() => _backNavigator.GoBack();

        /// <summary>
        /// The sidebar's "New Scene", through the shared <see cref="NewScenePrompt"/> — the same flow as New Scene
        /// on the Builder screens.
        /// </summary>
        private void OnNewSceneRequested()
        {
            // Hands this presenter's save modal and reset steps to the shared New Scene prompt
            // together with the view and draft store.
            NewScenePrompt.Run(_view, _draftStore, OpenSaveModal, ResetForNewScene);
        }

        private void ResetForNewScene()
        {
            // Starts a new character, then resets every post effect, so the next scene begins with
            // neither kept.
            _startNewCharacter.Execute();
            _resetPostEffects.Execute();
        }

        /// <summary>
        /// Opens the save modal seeded with the draft's name, confirming any overwrite of an existing save first.
        /// On success runs <paramref name="onSaved"/> so the caller can continue its New Scene.
        /// </summary>
        private void OpenSaveModal(Action onSaved)
        {
            // The modal is pre-filled with the draft's current scene name.
            SaveSceneModal modal = new SaveSceneModal(_draftStore.SceneName, "Quick Save");
            // Shared by the save routine and the Confirmed handler below: true while a save is
            // awaiting, so a second confirm cannot start a parallel save. It is cleared only on
            // failure, because success closes the modal.
            bool saving = false;

            async Task SaveAsync(string name, SlotAspect aspect, string overwriteId)
            {
                if (saving)
                {
                    return;
                }

                saving = true;
                // The draft takes the chosen name before saving, so it matches the saved entry.
                _setDraftName.Execute(name);
                // Only Full and SceneRoot saves keep the draft's base scene. Example: aspect Full
                // with no overwrite saves under the draft's SceneId; aspect Character with no
                // overwrite passes null and saves as a new entry. An overwrite id always takes
                // precedence over both.
                bool keepsBase = aspect == SlotAspect.Full || aspect == SlotAspect.SceneRoot;
                string sceneId = overwriteId ?? (keepsBase ? _draftStore.SceneId : null);
                // The thumbnail is a 512 by 512 capture for the chosen aspect; with no capture
                // service it is null and the save runs without one.
                byte[] thumb = _thumbnailCapture?.CapturePng(512, 512, aspect);
                Result<string> result = await _saveScene.ExecuteAsync(name, thumb, sceneId, aspect, keepsBase);
                // On failure the error stays visible in the open modal and the flag is cleared so
                // the user can try again.
                if (!result.IsSuccess)
                {
                    _logger.LogWarning("[Campaign] Save failed: " + result.Error);
                    modal.ShowError(result.Error);
                    saving = false;
                    return;
                }

                // Success closes the modal, reloads the outfit list so the new save shows up in
                // pickers, then runs the caller's continuation.
                modal.RemoveFromHierarchy();
                _logger.Log($"[Campaign] Saved '{name}' as {aspect} ({result.Value}).");
                _loadOutfits.ExecuteAsync();
                onSaved?.Invoke();
            }

            modal.Confirmed += (name, aspect) =>
            {
                // Ignores confirms while a save is in flight.
                if (saving)
                {
                    return;
                }

                // The overwrite prompt runs before any save; its callback receives a possibly null
                // match, and the match's id, when present, becomes the id to overwrite.
                SaveOverwritePrompt.Run(_view, _outfitStore, name, aspect, match =>
                {
                    // The save task is discarded; its outcome is reported only through the modal
                    // and the log.
                    _ = SaveAsync(name, aspect, match?.id);
                }, modal, null);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>
        /// Async void as an event handler; nothing awaits it.
        /// </summary>
        private async void OnScreenshotRequested()
        {
            // Captures a 1920 by 1080 full-frame image; a null result, including when no capture
            // service exists, aborts with a warning before any file dialog opens.
            byte[] png = _thumbnailCapture?.CapturePng(1920, 1080, SlotAspect.Full);
            if (png == null)
            {
                _logger.LogWarning("[Campaign] Screenshot failed: no capture available.");
                return;
            }

            // The suggested file name carries the local date and time down to seconds, so repeated
            // screenshots default to different names.
            string suggestedName = string.Format("scene-screenshot-{0:yyyyMMdd-HHmmss}.png", DateTime.Now);
            string path = await _fileBrowser.SaveFileAsync("Save Screenshot", suggestedName, "png", png);
            // An empty or null path from the file browser is treated as the user cancelling.
            if (string.IsNullOrEmpty(path))
            {
                _logger.Log("[Campaign] Screenshot cancelled.");
                return;
            }

            _logger.Log("[Campaign] Screenshot saved to '" + path + "'.");
        }

        private void OnFilterRequested()
        {
            _logger.Log("[Campaign] Filter requested (not yet implemented).");
        }

        private void OnEditRequested(CampaignEditRequest request)
        {
            // Requests without a campaign id are dropped.
            if (request == null || string.IsNullOrEmpty(request.CampaignId))
            {
                return;
            }

            // Only characters, locations and PostFX map to a builder; other entities log a warning
            // and stop.
            CampaignBuildKind? kind = BuildKindFor(request.Entity);
            if (kind == null)
            {
                _logger.LogWarning($"[Campaign] Build-mode edit not supported for {request.Entity}.");
                return;
            }

            string campaignName = CampaignName(request.CampaignId) ?? "Campaign";
            // No target id means a brand-new item, so the user is asked for a name first and the
            // encounter id is carried along.
            if (string.IsNullOrEmpty(request.TargetId))
            {
                PromptNewBuild(request.CampaignId, campaignName, kind.Value, request.EncounterId);
                return;
            }

            // Editing an existing item seeds the build with its saved preset. The load is started
            // without awaiting and before BeginBuild; when no preset is found the load is skipped
            // but the build still begins.
            EquippableGroupDto preset = EditPreset(request.CampaignId, request.Entity, request.TargetId);
            if (preset != null)
            {
                _loadOutfit.ExecuteAsync(preset);
            }

            BeginBuild(request.CampaignId, campaignName, kind.Value, request.TargetId, request.TargetName);
        }

        /// <summary>
        /// Starts a new, empty build — with encounter context when it came from an encounter row. Prompts for a name
        /// first; checking the box clears the matching category of scene gear (for PostFX, resets every effect).
        /// </summary>
        private void PromptNewBuild(string campaignId, string campaignName, CampaignBuildKind kind, string encounterId = null)
        {
            // The suggested name comes from the store's per-kind counter; any kind other than
            // StageSet and PostFx uses the character sequence.
            string defaultName = kind switch
            {
                CampaignBuildKind.StageSet => _store.NextDefaultStageSetName(campaignId),
                CampaignBuildKind.PostFx => _store.NextDefaultPostFxName(campaignId),
                _ => _store.NextDefaultCharacterName(campaignId),
            };

            // The input starts empty with the suggested name only as a placeholder; a blank entry
            // falls back to that suggestion when confirmed.
            var modal = new NameCampaignModal(
                "Name your " + BuildKindLabel(kind),
                confirmLabel: "Build",
                cancelLabel: "Cancel",
                defaultValue: "",
                placeholder: defaultName,
                checkboxLabel: kind == CampaignBuildKind.PostFx ? "Reset current effects" : "Clear current items",
                focusOnConfirm: true);
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                // Clearing happens only when the box is ticked, and before BeginBuild, so the
                // builder opens on the cleared gear.
                if (modal.IsChecked)
                {
                    ClearForNewBuild(kind);
                }

                // Example: confirming with "   " under a "Character 3" placeholder starts the
                // build named "Character 3"; typing "Ava" names it "Ava". A null target id marks
                // the build as new.
                BeginBuild(campaignId, campaignName, kind, null, string.IsNullOrWhiteSpace(name) ? defaultName : name, encounterId);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>
        /// Same clearing as the section headers' clear action, keyed by build kind instead of tree
        /// node kind.
        /// </summary>
        private void ClearForNewBuild(CampaignBuildKind kind)
        {
            switch (kind)
            {
                case CampaignBuildKind.Character:
                    _sceneGear.ClearCategory(SlotAspect.Character);
                    return;
                case CampaignBuildKind.StageSet:
                    _sceneGear.ClearCategory(SlotAspect.Scene);
                    return;
                case CampaignBuildKind.PostFx:
                    _resetPostEffects.Execute();
                    return;
            }
        }

        /// <summary>
        /// Starts a fresh draft named for the build, opens the campaign build session, and hands off to the builder
        /// it belongs in.
        /// </summary>
        private void BeginBuild(string campaignId, string campaignName, CampaignBuildKind kind, string targetId, string targetName, string encounterId = null)
        {
            // Order matters: the fresh draft is selected first, then the build session is opened
            // with the campaign context, and only then does the screen change.
            _selectDraftScene.Execute(null, targetName);
            _campaignBuild.Begin(campaignId, campaignName, kind, targetId, targetName, encounterId);
            switch (kind)
            {
                case CampaignBuildKind.Character:
                    // The builder entry aspect is requested before the screen is shown; PostFX
                    // opens its builder without an entry request.
                    _builderEntry.Request(SlotAspect.Person);
                    _router.Show(ScreenId.CharacterBuilder, bumpHistory: true);
                    break;
                case CampaignBuildKind.StageSet:
                    _builderEntry.Request(SlotAspect.Location);
                    _router.Show(ScreenId.SetBuilder, bumpHistory: true);
                    break;
                case CampaignBuildKind.PostFx:
                    _router.Show(ScreenId.PostEffectsBuilder, bumpHistory: true);
                    break;
            }
        }

        /// <summary>The build kind an entity is edited in, or null when it has no builder.</summary>
        private static CampaignBuildKind? BuildKindFor(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Character => CampaignBuildKind.Character,
            CampaignEntity.Location => CampaignBuildKind.StageSet,
            CampaignEntity.PostFx => CampaignBuildKind.PostFx,
            _ => null,
        };

        /// <summary>
        /// Any kind other than StageSet and PostFx reads as "character".
        /// </summary>
        private static string BuildKindLabel(CampaignBuildKind kind) => kind switch
        {
            CampaignBuildKind.StageSet => "stage set",
            CampaignBuildKind.PostFx => "PostFX",
            _ => "character",
        };

        private void OnAddCampaignRequested()
        {
            // Same naming modal as the other prompts, seeded with the store's next default
            // campaign name as placeholder.
            var modal = new NameCampaignModal(
                "Name your campaign",
                confirmLabel: "Create",
                cancelLabel: "Cancel",
                defaultValue: "",
                placeholder: _store.NextDefaultCampaignName(),
                focusOnConfirm: true);
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                // The typed name goes to AddCampaign unchanged.
                _edit.AddCampaign(name);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>Asks for the encounter's name, then creates it. <paramref name="chapterId"/> files
        /// the new encounter under that chapter; null creates it directly inside the campaign.</summary>
        private void PromptAddEncounter(string campaignId, string chapterId)
        {
            // The placeholder is the store's next default encounter name for this campaign.
            var modal = new NameCampaignModal(
                "Name your encounter",
                confirmLabel: "Create",
                cancelLabel: "Cancel",
                defaultValue: "",
                placeholder: _store.NextDefaultEncounterName(campaignId),
                focusOnConfirm: true);
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                // A null chapterId is passed through as is.
                _edit.AddEncounter(campaignId, name, chapterId);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void OnCopyRequested(CampaignCopyRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.CampaignId))
            {
                return;
            }

            // A copy request targets an encounter exactly when it carries an encounter id;
            // otherwise the whole campaign is copied.
            bool isEncounter = request.EncounterId != null;

            var modal = new NameCampaignModal(
                isEncounter ? "Name your copy of the encounter" : "Name your copy of the campaign",
                confirmLabel: "Copy",
                cancelLabel: "Cancel",
                defaultValue: "",
                placeholder: isEncounter
                    ? _store.DefaultEncounterCopyName(request.CampaignId, request.EncounterId)
                    : _store.DefaultCampaignCopyName(request.CampaignId),
                focusOnConfirm: true);
            // isEncounter and request are captured when the modal opens, so the confirm copies
            // what was chosen then.
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                if (isEncounter)
                {
                    _edit.CopyEncounter(request.CampaignId, request.EncounterId, name);
                }
                else
                {
                    _edit.CopyCampaign(request.CampaignId, name);
                }
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>
        /// Asks for the chapter's name, then creates it in the campaign.
        /// </summary>
        private void PromptAddChapter(string campaignId)
        {
            // The placeholder is the store's next default chapter name for this campaign.
            var modal = new NameCampaignModal(
                "Name your chapter",
                confirmLabel: "Create",
                cancelLabel: "Cancel",
                defaultValue: "",
                placeholder: _store.NextDefaultChapterName(campaignId),
                focusOnConfirm: true);
            modal.Confirmed += name =>
            {
                modal.RemoveFromHierarchy();
                _edit.AddChapter(campaignId, name);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>
        /// Picks an item of the row's kind (character, location or PostFX) to import, in a tabbed sidebar picker:
        /// "This Campaign" (only when the row belongs to an encounter), "Main Library", and "Other Campaigns".
        /// </summary>
        private void OnImportRequested(CampaignAddRequest request)
        {
            // A null request is ignored.
            if (request == null)
            {
                return;
            }

            CampaignEntity entity = request.Entity;
            // Only characters, locations and PostFX have a picker; other entities log and return.
            if (entity != CampaignEntity.Character && entity != CampaignEntity.Location && entity != CampaignEntity.PostFx)
            {
                _logger.Log($"[Campaign] {request.Entity} has no import library.");
                return;
            }

            OpenImportPicker(request);
        }

        private void OpenImportPicker(CampaignAddRequest request)
        {
            // Each source pairs a tab header with a builder that fills the shared picks map and
            // returns that tab's groups. Tab indexes follow list order, so "This Campaign" sits at
            // index 0 only when the row belongs to an encounter.
            var sources = new List<(string header, Func<Dictionary<string, Action>, IReadOnlyList<LibraryGroup>> groups)>();
            if (request.EncounterId != null)
            {
                sources.Add(("This Campaign", picks => RosterImportGroups(request, picks)));
            }

            sources.Add(("Main Library", picks => LibraryImportGroups(request, picks)));
            sources.Add(("Other Campaigns", picks => OtherCampaignImportGroups(request, picks)));

            // The title uses the campaign's name, or "Campaign" when the id is not in the store.
            var modal = new ImportLibraryModal(CampaignName(request.CampaignId) ?? "Campaign", SectionLabel(request.Entity), _imageLoader, "Nothing to import here yet.");
            modal.SetTabs(sources.ConvertAll(source => source.header));
            // Maps card ids to what picking them does; cleared before every rebuild so ids from a
            // previous tab or an older store state cannot fire.
            var cardPicks = new Dictionary<string, Action>();
            void Refresh()
            {
                cardPicks.Clear();
                // The selected tab index picks the builder; switching tabs rebuilds both groups
                // and picks.
                modal.SetGroups(sources[modal.SelectedTab].groups(cardPicks));
            }

            modal.TabSelected += _ => Refresh();
            // Subscribed to both stores so the picker reflects campaign and outfit changes while
            // open.
            _store.Changed += Refresh;
            _outfitStore.Changed += Refresh;
            // Detaching the modal from its panel unsubscribes Refresh, so the stores stop calling
            // into a picker that is no longer shown.
            modal.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                _store.Changed -= Refresh;
                _outfitStore.Changed -= Refresh;
            });
            // The modal closes before the pick runs; a card id with no entry in the map just
            // closes it.
            modal.Picked += card =>
            {
                modal.RemoveFromHierarchy();
                if (cardPicks.TryGetValue(card.Id, out Action pick))
                {
                    pick();
                }
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            // Shown as a sidebar overlay, unlike the other modals, which are added to the view.
            _view.ShowSidebarOverlay(modal);
            // Fills the picker at once from current data, then starts an outfit reload; a later
            // outfit store change refreshes it again.
            Refresh();
            _loadOutfits.ExecuteAsync();
        }

        /// <summary>"This Campaign": the campaign's own items of the row's kind, after a "New ..." card. Picking one
        /// adds that item to the encounter.</summary>
        private IReadOnlyList<LibraryGroup> RosterImportGroups(CampaignAddRequest request, Dictionary<string, Action> picks)
        {
            // Roster card ids are the items' own ids, so the pick map can look each one up
            // directly.
            List<LibraryCard> cards = RosterCards(request.CampaignId, request.Entity, SectionLabel(request.Entity));
            foreach (LibraryCard card in cards)
            {
                // Copied into a per-iteration local so each pick action adds its own item.
                string itemId = card.Id;
                picks[itemId] = () => AddRosterItemToEncounter(request, itemId);
            }

            // The "New ..." card always comes first, even when the roster is empty, so the tab is
            // never without a card.
            var withCreate = new List<LibraryCard> { new LibraryCard { Id = CreateCardId, Title = CreateCardTitle(request.Entity), IsCreate = true } };
            withCreate.AddRange(cards);
            picks[CreateCardId] = () => CreateForEncounter(request);
            // One untitled group holding the create card and the roster.
            return new[] { new LibraryGroup { Cards = withCreate } };
        }

        /// <summary>Title of the "New ..." card for a kind.</summary>
        private static string CreateCardTitle(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Location => "New Stage Set",
            CampaignEntity.PostFx => "New PostFX",
            _ => "New Character",
        };

        /// <summary>Jumps into build mode for a new item of the row's kind through <see cref="PromptNewBuild"/>,
        /// with this encounter's context.</summary>
        private void CreateForEncounter(CampaignAddRequest request)
        {
            // Entities with no build kind do nothing.
            CampaignBuildKind? kind = BuildKindFor(request.Entity);
            if (kind == null)
            {
                return;
            }

            // The encounter id is passed through so the new build keeps its encounter context.
            PromptNewBuild(
                request.CampaignId,
                CampaignName(request.CampaignId) ?? "Campaign",
                kind.Value,
                request.EncounterId);
        }

        private void AddRosterItemToEncounter(CampaignAddRequest request, string itemId)
        {
            // Each kind goes to its own encounter-roster call; any other entity is ignored.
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

        /// <summary>Main library tab: the saved outfits with content in the row's scope, grouped into that scope's
        /// section, Quick Saves and Scenes.</summary>
        private IReadOnlyList<LibraryGroup> LibraryImportGroups(CampaignAddRequest request, Dictionary<string, Action> picks)
        {
            // The scope decides which part of each saved outfit counts; for example a Location row
            // uses Scene.
            SlotAspect scope = ImportScopeFor(request.Entity);
            var people = new List<LibraryCard>();
            var presets = new List<LibraryCard>();
            var scenes = new List<LibraryCard>();
            foreach (EquippableGroupDto group in _outfitStore.Outfits)
            {
                // Outfits without an id are skipped, since the id keys both the card and its pick
                // action.
                if (string.IsNullOrEmpty(group.id))
                {
                    continue;
                }

                SlotAspect bucket = Play.OutfitContent.EffectiveCategory(group);
                // An outfit whose category equals the scope goes to the first section; otherwise
                // SceneRoot goes to Scenes and Full to Quick Saves. Example: importing a
                // character, a Character outfit lands in Characters, a Full save in Quick Saves,
                // and a Scene outfit is skipped.
                List<LibraryCard> target = bucket == scope ? people : bucket switch
                {
                    SlotAspect.SceneRoot => scenes,
                    SlotAspect.Full => presets,
                    _ => null,
                };
                // Outfits of a listed category still drop out when they hold nothing in the scope.
                if (target == null || !OutfitContentReader.HasContent(group, scope))
                {
                    continue;
                }

                // Only what the target uses — a preset with a fuller gear setup still holds that, but importing
                // it should file just this target's part into the encounter.
                EquippableGroupDto source = group;
                // The pick imports the scoped part of the outfit, copied into a per-iteration
                // local.
                picks[group.id] = () => ImportLibraryItem(request, source, scope);
                target.Add(new LibraryCard
                {
                    Id = group.id,
                    Title = group.name,
                    Subtitle = Play.OutfitContent.ContentLabel(group),
                    IconUrl = group.url,
                });
            }

            // All three groups are returned every time, even when empty, so the sections keep a
            // fixed order.
            return new[]
            {
                new LibraryGroup { Title = ImportSectionTitle(request.Entity), Cards = people },
                new LibraryGroup { Title = "Quick Saves", Cards = presets },
                new LibraryGroup { Title = "Scenes", Cards = scenes },
            };
        }

        /// <summary>Other Campaigns tab: one collapsible group per other campaign, holding its items of the row's kind
        /// with the campaign's name as subtitle. Picking one copies it into this encounter (<see cref="CopyIntoEncounter"/>)
        /// rather than moving it — the source campaign's own item stays untouched.</summary>
        private IReadOnlyList<LibraryGroup> OtherCampaignImportGroups(CampaignAddRequest request, Dictionary<string, Action> picks)
        {
            // Every campaign except the requesting one becomes a group.
            var groups = new List<LibraryGroup>();
            foreach (CampaignSummaryDto campaign in _store.Campaigns)
            {
                if (campaign.id == request.CampaignId)
                {
                    continue;
                }

                var cards = new List<LibraryCard>();
                foreach (ICampaignItem item in RosterItems(campaign, request.Entity))
                {
                    // Card ids join campaign id and item id with a slash, so equal item ids in
                    // different campaigns get separate cards and pick actions.
                    string cardId = campaign.id + "/" + item.id;
                    ICampaignItem source = item;
                    picks[cardId] = () => CopyIntoEncounter(request, source);
                    cards.Add(new LibraryCard
                    {
                        Id = cardId,
                        Title = item.name,
                        Subtitle = campaign.name,
                        IconUrl = item.icon_url,
                    });
                }

                // A group is added even with no cards; the view then has its empty text to show.
                groups.Add(new LibraryGroup
                {
                    Key = campaign.id,
                    Title = campaign.name,
                    Cards = cards,
                    Collapsible = true,
                    EmptyText = "No " + ImportNoun(request.Entity) + " in this campaign.",
                });
            }

            return groups;
        }

        /// <summary>Narrows the library item to the row's scope and imports it as a character, stage set or PostFX
        /// of the campaign (and of the encounter, when there is one).</summary>
        private void ImportLibraryItem(CampaignAddRequest request, EquippableGroupDto outfit, SlotAspect scope)
        {
            // The saved outfit is first narrowed to the scope, and that narrowed preset is both
            // the source of the item lists and the preset stored with the import.
            EquippableGroupDto scoped = OutfitContentReader.ScopedTo(outfit, scope);
            (List<CampaignItemDto> people, List<CampaignItemDto> equipment, List<CampaignItemDto> pieces, List<CampaignItemDto> effects) = ExtractItems(scoped);
            switch (request.Entity)
            {
                case CampaignEntity.Character:
                    // Name and icon come from the full outfit, not the scoped copy. A character
                    // import uses the people and equipment lists; a location uses pieces and
                    // effects.
                    _edit.ImportCharacter(request.CampaignId, request.EncounterId, outfit.name, outfit.url, people, equipment, scoped);
                    break;
                case CampaignEntity.Location:
                    _edit.ImportLocation(request.CampaignId, request.EncounterId, outfit.name, outfit.url, pieces, effects, scoped);
                    break;
                case CampaignEntity.PostFx:
                    // A PostFX import carries per-effect rows built from the preset's postfx
                    // settings instead of item lists.
                    _edit.ImportPostFx(request.CampaignId, request.EncounterId, outfit.name, outfit.url, ExtractPostFxSettings(scoped), scoped);
                    break;
            }
        }

        /// <summary>Copies the chosen item from another campaign, doesn't move it — its people / equipment, location
        /// pieces / effects, or settings for a PostFx, with its preset — into this encounter, leaving the original untouched.</summary>
        private void CopyIntoEncounter(CampaignAddRequest request, ICampaignItem item)
        {
            // Dispatches on the item's runtime type; an item of any other type is ignored.
            switch (item)
            {
                case CampaignCharacterDto character:
                    // The source item's own lists and preset are passed straight into this
                    // campaign's import call; nothing on the source is changed here.
                    _edit.ImportCharacter(request.CampaignId, request.EncounterId, character.name, character.icon_url, character.person, character.equipment, character.preset);
                    break;
                case CampaignLocationDto location:
                    _edit.ImportLocation(request.CampaignId, request.EncounterId, location.name, location.icon_url, location.location, location.effects, location.preset);
                    break;
                case CampaignPostFxDto postFx:
                    _edit.ImportPostFx(request.CampaignId, request.EncounterId, postFx.name, postFx.icon_url, postFx.settings, postFx.preset);
                    break;
            }
        }

        /// <summary>Which outfit category holds a library kind's import scope (people for character, scenery for location, postfx for postfx).</summary>
        private static SlotAspect ImportScopeFor(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Location => SlotAspect.Scene,
            CampaignEntity.PostFx => SlotAspect.PostEffects,
            _ => SlotAspect.Character,
        };

        /// <summary>Section title for a library kind's scoped bucket (Characters / Stage Sets / PostFX).</summary>
        private static string ImportSectionTitle(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Location => "Stage Sets",
            CampaignEntity.PostFx => "PostFX",
            _ => "Characters",
        };

        /// <summary>Plural noun for a kind, used in the import picker's "Other Campaigns" empty-state line.</summary>
        private static string ImportNoun(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Location => "stage sets",
            CampaignEntity.PostFx => "PostFX",
            _ => "characters",
        };

        /// <summary>The campaign's own roster of one kind, as importable cards (used for the "This Campaign" tab).</summary>
        private List<LibraryCard> RosterCards(string campaignId, CampaignEntity entity, string section)
        {
            // Returns an empty list when the campaign is no longer in the store.
            var cards = new List<LibraryCard>();
            CampaignSummaryDto campaign = FindCampaign(campaignId);
            if (campaign == null)
            {
                return cards;
            }

            foreach (ICampaignItem item in RosterItems(campaign, entity))
            {
                // Each card's subtitle is the section label passed in, the same for every card.
                cards.Add(new LibraryCard { Id = item.id, Title = item.name, Subtitle = section, IconUrl = item.icon_url });
            }

            return cards;
        }

        /// <summary>Which roster list a campaign keeps for an editable/importable kind; empty for any other kind.</summary>
        private static IEnumerable<ICampaignItem> RosterItems(CampaignSummaryDto campaign, CampaignEntity entity) =>
            ((IEnumerable<ICampaignItem>)(entity switch
            {
                CampaignEntity.Character => campaign.characters,
                CampaignEntity.Location => campaign.locations,
                CampaignEntity.PostFx => campaign.post_fx,
                _ => null,
            })) ?? System.Array.Empty<ICampaignItem>();

        /// <summary>
        /// First summary with the given id, or null when none matches.
        /// </summary>
        private CampaignSummaryDto FindCampaign(string campaignId)
        {
            foreach (CampaignSummaryDto candidate in _store.Campaigns)
            {
                if (candidate.id == campaignId)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>A campaign item's saved preset, loaded to seed an Edit build; null if the item (or its preset)
        /// can't be found, or the entity has no editable build.</summary>
        private EquippableGroupDto EditPreset(string campaignId, CampaignEntity entity, string targetId)
        {
            // No target id means nothing to seed, so the lookup is skipped.
            if (string.IsNullOrEmpty(targetId))
            {
                return null;
            }

            CampaignSummaryDto campaign = FindCampaign(campaignId);
            if (campaign == null)
            {
                return null;
            }

            switch (entity)
            {
                case CampaignEntity.Character:
                    // A null roster counts as empty; the first item with the id wins, and its
                    // preset may itself be null.
                    foreach (CampaignCharacterDto c in campaign.characters ?? System.Array.Empty<CampaignCharacterDto>())
                    {
                        if (c.id == targetId)
                        {
                            return c.preset;
                        }
                    }

                    break;
                case CampaignEntity.Location:
                    foreach (CampaignLocationDto l in campaign.locations ?? System.Array.Empty<CampaignLocationDto>())
                    {
                        if (l.id == targetId)
                        {
                            return l.preset;
                        }
                    }

                    break;
                case CampaignEntity.PostFx:
                    foreach (CampaignPostFxDto p in campaign.post_fx ?? System.Array.Empty<CampaignPostFxDto>())
                    {
                        if (p.id == targetId)
                        {
                            return p.preset;
                        }
                    }

                    break;
            }

            return null;
        }

        /// <summary>The sidebar's label for an entity kind — the import picker's section and the roster cards' subtitle.</summary>
        private static string SectionLabel(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Character => "Characters",
            CampaignEntity.Location => "Stage Set",
            CampaignEntity.Person => "Person",
            CampaignEntity.Equipment => "Equipment",
            CampaignEntity.LocationPiece => "Location",
            CampaignEntity.Effect => "Effects",
            CampaignEntity.PostFx => "PostFX",
            _ => "Library",
        };

        /// <summary>Pulls a preset's setup apart into the parallel item lists a saved target holds — people / equipment / location pieces / effects — by resolving each
        /// saved item through the user's own content and then the inventory for its name and icon.</summary>
        private (List<CampaignItemDto> people, List<CampaignItemDto> equipment, List<CampaignItemDto> pieces, List<CampaignItemDto> effects) ExtractItems(EquippableGroupDto preset)
        {
            // Four parallel result lists, always returned non-null even when the preset or its
            // slots are missing.
            var equipment = new List<CampaignItemDto>();
            var people = new List<CampaignItemDto>();
            var pieces = new List<CampaignItemDto>();
            var effects = new List<CampaignItemDto>();
            if (preset?.saved_auras != null)
            {
                foreach (KeyValuePair<string, List<EquippableDto>> kv in preset.saved_auras)
                {
                    // The postfx slot is left to ExtractPostFxSettings; null item lists are
                    // skipped.
                    if (kv.Key == "postfx" || kv.Value == null)
                    {
                        continue;
                    }

                    // Slot keys are parsed by SlotRegistry.FromKebab; keys it does not recognise
                    // are skipped.
                    Slot? slot = SlotRegistry.FromKebab(kv.Key);
                    if (slot == null)
                    {
                        continue;
                    }

                    // The slot's base aspect decides which list an item joins; slots without one
                    // are skipped.
                    SlotAspect? aspect = SlotRegistry.BaseAspectOf(slot.Value);
                    if (aspect == null)
                    {
                        continue;
                    }

                    foreach (EquippableDto slotItem in kv.Value)
                    {
                        // Items not found in user content or inventory are dropped, so the result
                        // holds only resolvable items.
                        InventoryItemDto resolved = FindInventoryItem(slotItem?.item_id);
                        if (resolved == null)
                        {
                            continue;
                        }

                        // Name, icon and id come from the resolved entry rather than the saved
                        // slot item.
                        var dto = new CampaignItemDto { name = resolved.name, icon_url = resolved.icon_url, item_id = resolved.id };
                        // Example: an item in a slot whose base aspect is Person lands in people,
                        // CharacterAttachment in equipment; any aspect other than the four listed
                        // is dropped.
                        switch (aspect)
                        {
                            case SlotAspect.Person:
                                people.Add(dto);
                                break;
                            case SlotAspect.CharacterAttachment:
                                equipment.Add(dto);
                                break;
                            case SlotAspect.Location:
                                pieces.Add(dto);
                                break;
                            case SlotAspect.SceneAttachment:
                                effects.Add(dto);
                                break;
                        }
                    }
                }
            }

            return (people, equipment, pieces, effects);
        }

        private InventoryItemDto FindInventoryItem(string id)
        {
            // Null or empty ids resolve to nothing without scanning.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // User content is searched first, so its entry wins over an inventory item with the
            // same id.
            foreach (InventoryItemDto item in _userContentStore.Items)
            {
                if (item.id == id)
                {
                    return item;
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

        /// <summary>A PostFX preset stores its whole stack as one effect; the campaign keeps one row per effect actually changed from its default, so the list reads
        /// as "what was adjusted" rather than a fixed wall of rows. An effect counts as adjusted if any field on it changed.</summary>
        private static List<CampaignPostFxSettingDto> ExtractPostFxSettings(EquippableGroupDto preset)
        {
            var result = new List<CampaignPostFxSettingDto>();
            // Returns an empty list unless the preset has a non-empty postfx slot whose first
            // entry carries settings; only that first entry is read.
            if (preset?.saved_auras == null || !preset.saved_auras.TryGetValue("postfx", out List<EquippableDto> effects) || effects == null || effects.Count == 0 || effects[0]?.settings == null)
            {
                return result;
            }

            VelvoVo.ZenneLor.Contracts.PostEffects.PostFxSettingsDto s = effects[0].settings;

            VelvoVo.ZenneLor.Contracts.PostEffects.ColorAdjustmentsState color = s.color;
            VelvoVo.ZenneLor.Contracts.PostEffects.ColorAdjustmentsState colorDefault = VelvoVo.ZenneLor.Contracts.PostEffects.ColorAdjustmentsState.Default;
            // The Color row appears when any listed field differs from its default; floats use a
            // tolerance, tonemapping is compared exactly.
            if (!ColorsEqual(color.ColorFilter, colorDefault.ColorFilter)
                || Changed(color.Intensity, colorDefault.Intensity)
                || Changed(color.Contrast, colorDefault.Contrast)
                || Changed(color.Exposure, colorDefault.Exposure)
                || Changed(color.Saturation, colorDefault.Saturation)
                || color.Tonemapping != colorDefault.Tonemapping)
            {
                // The row reports intensity even when a different field caused the change.
                result.Add(Effect("Color", color.Intensity));
            }

            VelvoVo.ZenneLor.Contracts.PostEffects.BloomState bloom = s.bloom;
            VelvoVo.ZenneLor.Contracts.PostEffects.BloomState bloomDefault = VelvoVo.ZenneLor.Contracts.PostEffects.BloomState.Default;
            // Bloom counts as adjusted on any listed float beyond tolerance or a tint differing
            // from the default.
            if (Changed(bloom.Intensity, bloomDefault.Intensity)
                || Changed(bloom.Threshold, bloomDefault.Threshold)
                || !ColorsEqual(bloom.Tint, bloomDefault.Tint)
                || Changed(bloom.Scatter, bloomDefault.Scatter)
                || Changed(bloom.DirtIntensity, bloomDefault.DirtIntensity))
            {
                result.Add(Effect("Bloom", bloom.Intensity));
            }

            VelvoVo.ZenneLor.Contracts.PostEffects.DistortionState distortion = s.distortion;
            VelvoVo.ZenneLor.Contracts.PostEffects.DistortionState distortionDefault = VelvoVo.ZenneLor.Contracts.PostEffects.DistortionState.Default;
            // Distortion also counts the face-follow flag, compared exactly.
            if (Changed(distortion.Intensity, distortionDefault.Intensity)
                || Changed(distortion.CenterOffsetX, distortionDefault.CenterOffsetX)
                || Changed(distortion.CenterOffsetY, distortionDefault.CenterOffsetY)
                || Changed(distortion.Scale, distortionDefault.Scale)
                || Changed(distortion.Blur, distortionDefault.Blur)
                || distortion.FollowFace != distortionDefault.FollowFace)
            {
                result.Add(Effect("Distortion", distortion.Intensity));
            }

            VelvoVo.ZenneLor.Contracts.PostEffects.VignetteState vignette = s.vignette;
            VelvoVo.ZenneLor.Contracts.PostEffects.VignetteState vignetteDefault = VelvoVo.ZenneLor.Contracts.PostEffects.VignetteState.Default;
            // Vignette's rounded flag is compared exactly and its color with ColorsEqual.
            if (Changed(vignette.Intensity, vignetteDefault.Intensity)
                || Changed(vignette.Smoothness, vignetteDefault.Smoothness)
                || vignette.Rounded != vignetteDefault.Rounded
                || !ColorsEqual(vignette.Color, vignetteDefault.Color))
            {
                result.Add(Effect("Vignette", vignette.Intensity));
            }

            // Rows come out in a fixed order: Color, Bloom, Distortion, Vignette.
            return result;
        }

        /// <summary>
        /// Differences up to 0.0001 count as unchanged. Example: 1.00005 against 1 is unchanged,
        /// 1.001 against 1 is changed.
        /// </summary>
        private static bool Changed(float v, float d) => Math.Abs(v - d) > 0.0001f;

        /// <summary>
        /// The value is formatted with at most two decimals and the invariant culture. Example: 0.5
        /// gives "Intensity 0.5", 1.234 gives "Intensity 1.23", 2 gives "Intensity 2".
        /// </summary>
        private static CampaignPostFxSettingDto Effect(string name, float intensity) => new CampaignPostFxSettingDto
        {
            label = name,
            value = "Intensity " + intensity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Colors match when every channel, alpha included, is within 0.001 of the other.
        /// </summary>
        private static bool ColorsEqual(Rgba a, Rgba b) =>
            Math.Abs(a.R - b.R) < 0.001f
            && Math.Abs(a.G - b.G) < 0.001f
            && Math.Abs(a.B - b.B) < 0.001f
            && Math.Abs(a.A - b.A) < 0.001f;

        private void OnAddRequested(CampaignAddRequest request)
        {
            // A null request is ignored.
            if (request == null)
            {
                return;
            }

            // Encounters and chapters ask for a name first; other entities are added at once.
            // Person, equipment, location pieces and effects are added under ParentId, and PostFx
            // is added at campaign level only.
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
            if (request == null)
            {
                return;
            }

            // Every removal confirms first — same ConfirmModal as campaign delete.
            string name = string.IsNullOrEmpty(request.ItemName) ? "this item" : request.ItemName;
            // Encounters get a plain message, chapters one that counts their encounters, and
            // anything else says whether it leaves the encounter or the campaign, decided by
            // whether an encounter id is present.
            string message = request.Entity switch
            {
                CampaignEntity.Encounter => "Are you sure you want to remove \"" + name + "\"?",
                CampaignEntity.Chapter => ChapterRemoveMessage(request, name),
                _ => request.EncounterId != null
                    ? "Are you sure you want to remove \"" + name + "\" from the encounter?"
                    : "Are you sure you want to remove \"" + name + "\" from the campaign?",
            };
            // Nothing is removed until the user confirms; cancelling only closes the modal.
            var modal = new ConfirmModal(message, confirmLabel: "Yes", cancelLabel: "No");
            modal.Confirmed += () =>
            {
                modal.RemoveFromHierarchy();
                // The modal is detached before the removal runs.
                Remove(request);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private string ChapterRemoveMessage(CampaignRemoveRequest request, string name)
        {
            // Example: a chapter with three encounters reads "... and its 3 encounters?"; with
            // one, "and its encounter"; with none, no mention.
            int encounterCount = ChapterEncounters(request.CampaignId, request.ItemId).Count;
            return encounterCount switch
            {
                0 => "Are you sure you want to remove \"" + name + "\"?",
                1 => "Are you sure you want to remove \"" + name + "\" and its encounter?",
                _ => $"Are you sure you want to remove \"{name}\" and its {encounterCount} encounters?",
            };
        }

        /// <summary>The ids of the encounters currently filed under a chapter.</summary>
        private List<string> ChapterEncounters(string campaignId, string chapterId)
        {
            var ids = new List<string>();
            // A missing campaign, missing encounter list or empty chapter id yields an empty list,
            // not null.
            IReadOnlyList<EncounterDto> encounters = FindCampaign(campaignId)?.encounters;
            if (encounters == null || string.IsNullOrEmpty(chapterId))
            {
                return ids;
            }

            foreach (EncounterDto encounter in encounters)
            {
                // Encounters are matched by their chapter_id, so the ids come back in the store's
                // encounter order.
                if (encounter.chapter_id == chapterId)
                {
                    ids.Add(encounter.id);
                }
            }

            return ids;
        }

        private void OnNotesSaved(CampaignNotesRequest request)
        {
            // Only the campaign id is checked; the notes are passed on as given.
            if (request == null || string.IsNullOrEmpty(request.CampaignId))
            {
                return;
            }

            _edit.SetCampaignNotes(request.CampaignId, request.Notes);
        }

        private void OnEncounterDetailsSaved(EncounterDetailsRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.CampaignId))
            {
                return;
            }

            // Only the campaign id is checked; encounter id, name, description and notes pass
            // through unchecked.
            _edit.SetEncounterDetails(request.CampaignId, request.EncounterId, request.Name, request.Description, request.Notes);
        }

        private void OnChapterDetailsSaved(ChapterDetailsRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.CampaignId))
            {
                return;
            }

            // Same pattern for chapters: the campaign id is required, other fields pass through.
            _edit.SetChapterDetails(request.CampaignId, request.ChapterId, request.Name, request.Description, request.Notes);
        }

        private void OnTreeItemMoved(TreeMoveRequest request)
        {
            // The campaign id is required even for a campaign move, which itself only uses the
            // item and before ids.
            if (request == null || string.IsNullOrEmpty(request.CampaignId))
            {
                return;
            }

            // Moving an encounter also passes its target chapter; other node kinds are ignored.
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

        /// <summary>
        /// Reorders an encounter's roster using the request's From and To as given; other entities
        /// are ignored.
        /// </summary>
        private void OnEncounterItemMoved(EncounterMoveRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.CampaignId))
            {
                return;
            }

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
            // Blank names are dropped; the campaign id is not checked here, unlike most handlers.
            if (request == null || string.IsNullOrWhiteSpace(request.NewName))
            {
                return;
            }

            // Only these five entities can be renamed here; campaigns use
            // OnCampaignRenameRequested.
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
            // Removing the item (or the whole encounter/chapter holding it) that the detail pane is showing — its own row, or an
            // encounter inside a removed chapter — steps selection up a level before the remove runs, so the tree's selected row
            // is never left pointing at something that isn't there anymore.
            if (IsSelectedItem(request) || IsSelectedInChapter(request))
            {
                // Both checks read the store before the removal call below; once a chapter is
                // gone, IsSelectedInChapter could no longer find its encounters. Example: removing
                // the selected encounter leaves the Campaign node selected; removing a selected
                // character selects the all-characters section.
                _selection = new CampaignSelection { Kind = ParentKindFor(request.Entity), CampaignId = request.CampaignId };
            }

            // Character and location removals pass the encounter id; piece-level removals pass
            // their parent id.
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
                    // PostFX is taken out of the encounter when an encounter id is present,
                    // otherwise out of the campaign.
                    if (request.EncounterId != null)
                    {
                        _edit.RemoveEncounterPostFx(request.CampaignId, request.EncounterId, request.ItemId);
                    }
                    else
                    {
                        _edit.RemovePostFx(request.CampaignId, request.ItemId);
                    }

                    break;
            }
        }

        /// <summary>
        /// True when this removal deletes the row the detail pane is showing: a character/location/PostFX/encounter/
        /// chapter item's own row, removed standalone (no <c>EncounterId</c>/<c>ParentId</c>) rather than from an
        /// encounter's roster. Doesn't cover sections or whole campaigns — campaign deletion already
        /// handles its own selection.
        /// </summary>
        private bool IsSelectedItem(CampaignRemoveRequest request)
        {
            // A removal from an encounter roster or from under a parent never matches a selected
            // row here.
            if (request.EncounterId != null || request.ParentId != null)
            {
                return false;
            }

            // Entities without a standalone tree row map to None and never match.
            CampaignNodeKind kind = request.Entity switch
            {
                CampaignEntity.Character => CampaignNodeKind.Character,
                CampaignEntity.Location => CampaignNodeKind.Location,
                CampaignEntity.PostFx => CampaignNodeKind.PostFx,
                CampaignEntity.Encounter => CampaignNodeKind.Encounter,
                CampaignEntity.Chapter => CampaignNodeKind.Chapter,
                _ => CampaignNodeKind.None,
            };

            // Kind, campaign and item id must all equal the current selection.
            return kind != CampaignNodeKind.None
                && _selection.Kind == kind
                && _selection.CampaignId == request.CampaignId
                && _selection.ItemId == request.ItemId;
        }

        /// <summary>True when the removed row is a chapter and the detail pane is showing an encounter that
        /// lives under it.</summary>
        private bool IsSelectedInChapter(CampaignRemoveRequest request)
        {
            // Only applies when removing a chapter while an encounter is selected in the same
            // campaign; the encounter list is read from the store at call time.
            return request.Entity == CampaignEntity.Chapter
                && _selection.Kind == CampaignNodeKind.Encounter
                && _selection.CampaignId == request.CampaignId
                && ChapterEncounters(request.CampaignId, request.ItemId).Contains(_selection.ItemId);
        }

        /// <summary>
        /// Where selection goes when its row disappears: a character, location or PostFX steps to
        /// its section, anything else to the campaign.
        /// </summary>
        private static CampaignNodeKind ParentKindFor(CampaignEntity entity) => entity switch
        {
            CampaignEntity.Character => CampaignNodeKind.AllCharacters,
            CampaignEntity.Location => CampaignNodeKind.AllLocations,
            CampaignEntity.PostFx => CampaignNodeKind.AllPostFx,
            _ => CampaignNodeKind.Campaign,
        };

        public void Dispose()
        {
            // Mirrors the constructor's subscriptions one for one, plus the store's Changed below.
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

            // Parts hidden from this sidebar are made visible again when it goes away.
            foreach (string itemId in _hiddenItemIds)
            {
                // Every item still recorded as hidden from this sidebar is made visible again in
                // the scene gear.
                _sceneGear.SetItemVisible(itemId, true);
            }
        }
    }
}
