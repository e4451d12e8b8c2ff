/*
 * Connects the post-effects builder view to the post-effects and equipment stores, the effect use
 * cases, and the save and navigation services. The constructor subscribes to view events and to
 * both stores' Changed events; every render rebuilds the whole view state from the stores, so
 * slider handlers only forward values and never render themselves. Feature-bar picks stage an
 * entry intent and then route to another builder. Saving takes one of two paths: outside campaign
 * mode it goes through the scene save modal and overwrite prompt into the library, and in campaign
 * mode it goes through the scope prompt and campaign save modal, which then end the shared
 * campaign session. Dispose undoes every subscription and leaves campaign mode if it is still
 * active.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Play;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;

namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    /// <summary>
    /// Implements IDisposable because the constructor adds handlers to the view and to two stores.
    /// Without Dispose, those stores keep this presenter reachable and keep calling Render on its
    /// view after the screen has gone.
    /// </summary>
    public sealed class PostEffectsBuilderPresenter : System.IDisposable
    {
        private readonly PostEffectsBuilderView _view;
        private readonly LanguageStore _languageStore;
        private readonly ScreenRouter _router;
        private readonly ILogger _logger;
        private readonly PostEffectsStore _store;
        private readonly EquipmentStore _equipmentStore;
        private readonly SetColorAdjustmentsUseCase _setColor;
        private readonly SetBloomUseCase _setBloom;
        private readonly SetDistortionUseCase _setDistortion;
        private readonly SetVignetteUseCase _setVignette;
        private readonly SaveSceneUseCase _saveScene;
        private readonly SceneSnapshotBuilder _sceneSnapshots;
        private readonly IThumbnailCapture _thumbnailCapture;
        private readonly IThumbnailStore _thumbnailStore;
        private readonly DraftStore _draftStore;
        private readonly SetDraftNameUseCase _setDraftName;
        private readonly IFileBrowser _fileBrowser;
        private readonly OutfitStore _outfitStore;
        private readonly LoadOutfitsUseCase _loadOutfits;
        private readonly CampaignBuildSession _campaignBuild;
        private readonly CampaignEditUseCase _campaignEdit;
        private readonly NavigationGuard _navigationGuard;
        private readonly BackNavigator _backNavigator;
        private readonly BuilderEntryIntent _builderEntry;
        private readonly BuilderSelectionStore _builderSelectionStore;
        /// <summary>
        /// Selects which effect panel the view shows. It starts at the enum default unless
        /// initialEffect is given, is forced to Color on entering campaign mode, and is read lazily
        /// by the back-navigation snapshot.
        /// </summary>
        private PeEffect _activeEffect;

        public PostEffectsBuilderPresenter(
            PostEffectsBuilderView view, LanguageStore languageStore, ScreenRouter router, ILogger logger,
            PostEffectsStore store, EquipmentStore equipmentStore, SetColorAdjustmentsUseCase setColor,
            SetBloomUseCase setBloom, SetDistortionUseCase setDistortion, SetVignetteUseCase setVignette,
            SaveSceneUseCase saveScene, SceneSnapshotBuilder sceneSnapshots, IThumbnailCapture thumbnailCapture,
            IThumbnailStore thumbnailStore, DraftStore draftStore, SetDraftNameUseCase setDraftName,
            IFileBrowser fileBrowser, OutfitStore outfitStore, LoadOutfitsUseCase loadOutfits,
            CampaignBuildSession campaignBuild, CampaignEditUseCase campaignEdit, NavigationGuard navigationGuard,
            BackNavigator backNavigator, BuilderEntryIntent builderEntry, BuilderSelectionStore builderSelectionStore,
            PeEffect? initialEffect = null)
        {
            _view = view;
            _languageStore = languageStore;
            _router = router;
            _logger = logger;
            _store = store;
            _equipmentStore = equipmentStore;
            _setColor = setColor;
            _setBloom = setBloom;
            _setDistortion = setDistortion;
            _setVignette = setVignette;
            _saveScene = saveScene;
            _sceneSnapshots = sceneSnapshots;
            _thumbnailCapture = thumbnailCapture;
            _thumbnailStore = thumbnailStore;
            _draftStore = draftStore;
            _setDraftName = setDraftName;
            _fileBrowser = fileBrowser;
            _outfitStore = outfitStore;
            _loadOutfits = loadOutfits;
            _campaignBuild = campaignBuild;
            _campaignEdit = campaignEdit;
            _navigationGuard = navigationGuard;
            _backNavigator = backNavigator;
            _builderEntry = builderEntry;
            _builderSelectionStore = builderSelectionStore;

            // When no initial effect is passed, the field keeps default(PeEffect).
            if (initialEffect.HasValue) _activeEffect = initialEffect.Value;

            // The lambda reads _activeEffect when the navigator invokes it, not now, so the
            // snapshot reflects whatever effect is selected at that moment.
            _backNavigator.SetCaptor(() => new SelectionSnapshot { EffectTarget = _activeEffect });

            _view.EffectSelected += OnEffectSelected;
            _view.FeatureSelected += OnFeatureSelected;
            _view.ColorChanged += OnColorChanged;
            _view.BloomChanged += OnBloomChanged;
            _view.DistortionChanged += OnDistortionChanged;
            _view.VignetteChanged += OnVignetteChanged;
            _view.SaveRequested += OnSaveRequested;
            _view.ScreenshotRequested += OnScreenshotRequested;
            _view.BackRequested += OnBackRequested;
            // Both stores share one handler because the feature counts come from the equipment
            // store and the effect values come from the post-effects store.
            _store.Changed += OnStoreChanged;
            _equipmentStore.Changed += OnStoreChanged;

            // Campaign setup runs before the first Render, so the theme, header and the forced
            // Color effect already appear in that render. It also overrides any initialEffect.
            if (_campaignBuild.Active)
            {
                EnterCampaignMode();
            }
            Render();
            // The returned task is not awaited; the constructor finishes before outfits are
            // loaded.
            _loadOutfits.ExecuteAsync();
        }

        private void Render() =>
            _view.Render(new PostEffectsBuilderViewState
            {
                ActiveEffect = _activeEffect,
                Color = _store.Color,
                Bloom = _store.Bloom,
                Distortion = _store.Distortion,
                Vignette = _store.Vignette,
                FeatureCounts = FeatureBarCounts.From(_equipmentStore, _store),
                ActiveEffects = ActiveEffectsOf(_store),
            });

        // The effects currently on, feeding the rail's enabled list.
        internal static IReadOnlyCollection<PeEffect> ActiveEffectsOf(PostEffectsStore store)
        {
            // The list is filled in a fixed order (Color, Bloom, Distortion, Vignette) and is
            // empty when no effect is active.
            var active = new List<PeEffect>();
            if (store.IsColorActive) active.Add(PeEffect.Color);
            if (store.IsBloomActive) active.Add(PeEffect.Bloom);
            if (store.IsDistortionActive) active.Add(PeEffect.Distortion);
            if (store.IsVignetteActive) active.Add(PeEffect.Vignette);
            return active;
        }

        private void OnEffectSelected(PeEffect effect)
        {
            _activeEffect = effect;
            Render();
            _logger.Log($"[PostEffectsBuilder] Effect: {effect}");
        }

        private void OnFeatureSelected(PeFeature feature)
        {
            // In campaign mode the Feature bar stays put — back goes to the Campaign screen.
            if (_campaignBuild.Active) return;

            // PostFx is a no-op because this is already the post-effects screen; any other
            // unlisted value also does nothing.
            switch (feature)
            {
                case PeFeature.Everything:
                    {
                        // Home = your most recently used builder: route there and stage the
                        // Everything Equipped intent.
                        var screen = BuilderRouting.ScreenForAspect(_builderSelectionStore.LastAspect);
                        _logger.Log($"[PostEffectsBuilder] Feature Everything — routing to {screen}'s Everything Equipped.");
                        _builderEntry.RequestEverythingEquipped();
                        _router.Show(screen);
                        break;
                    }
                case PeFeature.Person: OpenBuilderOn(SlotAspect.Person); break;
                case PeFeature.Gear: OpenBuilderOn(SlotAspect.Equipment); break;
                case PeFeature.Location: OpenBuilderOn(SlotAspect.Location); break;
                case PeFeature.Environment: OpenBuilderOn(SlotAspect.Environment); break;
                case PeFeature.PostFx: break; // already here
            }
        }

        /// Opens a put-it-on screen focused on the given aspect, re-equipping its last-worn layer.
        private void OpenBuilderOn(SlotAspect aspect)
        {
            var screen = BuilderRouting.ScreenForAspect(aspect);
            // If a last slot is recorded for the aspect, the intent carries it so that layer is
            // re-equipped; otherwise only the aspect is requested.
            if (_builderSelectionStore.TryGetLastSlot(aspect, out var lastSlot))
                _builderEntry.Request(aspect, lastSlot);
            else
                _builderEntry.Request(aspect);

            _logger.Log($"[PostEffectsBuilder] Feature {aspect} — routing to {screen}.");
            _router.Show(screen);
        }

        /// <summary>
        /// None of these handlers render. The view refreshes only when a store raises Changed.
        /// </summary>
        private void OnColorChanged(ColorAdjustmentsState state) => _setColor.Execute(state);
        private void OnBloomChanged(BloomState state) => _setBloom.Execute(state);
        private void OnDistortionChanged(DistortionState state) => _setDistortion.Execute(state);
        private void OnVignetteChanged(VignetteState state) => _setVignette.Execute(state);
        private void OnStoreChanged() { Render(); }

        private void OnSaveRequested()
        {
            // In campaign mode the PostFX set belongs to the campaign — never to the Main
            // Library. For Encounter Maker, ask the target; for any other POST FX Set build
            // there's no encounter to offer. Done here, not inside the name modal.
            if (_campaignBuild.Active)
            {
                OpenCampaignSaveModal();
                return;
            }

            // The modal is pre-filled with the draft's current name and the category of the outfit
            // matching the draft's scene id, or the category's default when there is no match.
            var existingName = _draftStore.SceneName;
            var modal = new SaveSceneModal(_languageStore, existingName, null,
                OutfitLookup.CategoryOf(_outfitStore, _draftStore.SceneId).GetValueOrDefault());
            // Both closures share this flag. It blocks a second confirm while a save is awaiting
            // and is reset only on failure, so the still-open modal can retry; on success the
            // modal is removed instead.
            var saving = false;
            _view.Add(modal);

            modal.Confirmed += (name, aspect) =>
            {
                if (saving) return;
                SaveOverwritePrompt.Run(_view, _languageStore, _outfitStore, name, aspect,
                    match => SaveAsync(name, aspect, match?.id), modal, null, _draftStore);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();

            async Task SaveAsync(string name, SlotAspect aspect, string overwriteId)
            {
                if (saving) return;
                saving = true;

                // The draft is renamed only when the save links to it or the draft has no scene id
                // yet. Otherwise the draft keeps its old name while the entry is saved under the
                // new one.
                var linksDraft = OutfitLookup.SaveLinksDraft(_outfitStore, _draftStore.SceneId, aspect);
                if (linksDraft || _draftStore.SceneId == null)
                    _setDraftName.Execute(name);

                // With no capture service, the thumbnail is null and is passed to the save as is.
                var thumbnailPng = _thumbnailCapture?.CapturePng(512, 512, aspect);

                var result = await _saveScene.ExecuteAsync(name, thumbnailPng, overwriteId, aspect, linksDraft, false);
                // On failure the error is shown inside the still-open modal and saving is
                // re-enabled, so the user can change the name and confirm again.
                if (!result.IsSuccess)
                {
                    _logger.LogWarning($"[PostEffectsBuilder] Save failed: {result.Error}");
                    modal.ShowError(result.Error);
                    saving = false;
                    return;
                }
                modal.RemoveFromHierarchy();
                _logger.Log($"[PostEffectsBuilder] Saved '{name}' as {aspect} ({result.Value}).");
                // Outfits are reloaded so the new or overwritten entry shows up; like the
                // constructor's load, it is not awaited.
                _loadOutfits.ExecuteAsync();
            }
        }

        /// <summary>
        /// Captures at 1920×1080 with no aspect argument. The result is null either when no capture
        /// service exists or when the capture returns null.
        /// </summary>
        private async void OnScreenshotRequested()
        {
            var png = _thumbnailCapture?.CapturePng(1920, 1080);
            if (png == null)
            {
                _logger.LogWarning("[PostEffectsBuilder] Screenshot failed: no capture available.");
                return;
            }

            // The suggested file name embeds the local time as year, month and day, a hyphen, then
            // hours, minutes and seconds, so names differ per second.
            var suggested = $"scene-screenshot-{System.DateTime.Now:yyyyMMdd-HHmmss}.png";
            var path = await _fileBrowser.SaveFileAsync(_languageStore.Translate("Save Screenshot"), suggested, "png", png);
            // Both null and an empty path from the file browser count as a cancelled dialog.
            if (string.IsNullOrEmpty(path))
            {
                _logger.Log("[PostEffectsBuilder] Screenshot cancelled.");
                return;
            }
            _logger.Log($"[PostEffectsBuilder] Screenshot saved to '{path}'.");
        }

        private void OnBackRequested()
        {
            _backNavigator.GoBack();
        }

        // Leaving with a PostFX draft in hand → ask whether to save. In campaign mode it's
        // asked BEFORE the back navigation (guard's onRequested): Save opens the campaign
        // save modal and navigates after the save; Discard ends the session then runs the
        // stored navigation.
        private void PromptLeaveCampaignBuild(System.Action navigate)
        {
            // The Save button maps to Confirmed and Discard maps to Cancelled; campaignStyle gives
            // the prompt the campaign look.
            var confirm = new ConfirmModal(_languageStore.Translate("Would you like to save your PostFX before leaving?"),
                _languageStore.Translate("Save"), _languageStore.Translate("Discard"),
                campaignStyle: true);
            // The stored navigation is passed on as afterSave, so leaving happens only after a
            // confirmed save. Cancelling the save modal keeps the user here with the session still
            // active.
            confirm.Confirmed += () => { confirm.RemoveFromHierarchy(); OpenCampaignSaveModal(navigate); };
            // Discard ends the session before navigating, which also clears the guard, so the
            // navigation is not intercepted again.
            confirm.Cancelled += () => { confirm.RemoveFromHierarchy(); ExitCampaignMode(); navigate(); };
            _view.Add(confirm);
        }

        /// <summary>
        /// Hides the first three feature groups and keeps post-fx, applies the campaign theme,
        /// titles the header with the target name or "Unsaved PostFX" when it is blank, installs
        /// the leave prompt as the navigation guard, and shows Color first.
        /// </summary>
        private void EnterCampaignMode()
        {
            // In campaign mode the Feature bar (Person / Gear / Location / Environment)
            // drops out; post‑fx stays for reference.
            _view.SetFeatureGroupsVisible(false, false, false, true);
            _view.SetCampaignBuildTheme(true);
            _view.SetHeaderTitle(
                string.IsNullOrWhiteSpace(_campaignBuild.TargetName)
                    ? _languageStore.Translate("Unsaved PostFX")
                    : _campaignBuild.TargetName);
            _view.SetLibraryLabel(" - " + _campaignBuild.CampaignName);
            _navigationGuard.Set(PromptLeaveCampaignBuild);
            _activeEffect = PeEffect.Color;
        }

        // Encounter Maker asks whether this version replaces the Main or applies just to
        // the current Encounter; every other campaign build saves straight as that
        // element's version.
        private void OpenCampaignSaveModal(System.Action afterSave = null)
        {
            // The scope prompt decides whether the save is for the encounter and then calls the
            // overload below with that answer and the same continuation.
            CampaignSaveScopePrompt.Run(_view, _languageStore, _campaignBuild,
                forEncounter => OpenCampaignSaveModal(forEncounter, afterSave));
        }

        private void OpenCampaignSaveModal(bool forEncounter, System.Action afterSave)
        {
            // A new build always gets the generic subtitle, even when it is for an encounter.
            // Otherwise the subtitle names the encounter or the target.
            var subtitle = _campaignBuild.IsNew
                ? _languageStore.Translate("Save - PostFX")
                : forEncounter
                    ? _languageStore.Translate("Save for {0}", _campaignBuild.EncounterName)
                    : _languageStore.Translate("Save - {0}", _campaignBuild.TargetName);
            // For an encounter save the name is pre-filled from the encounter-version naming;
            // otherwise it uses the target's own name.
            var existingName = forEncounter
                ? CampaignStore.EncounterVersionName(_campaignBuild.TargetName, _campaignBuild.EncounterName)
                : _campaignBuild.TargetName;
            var modal = new CampaignSaveModal(_languageStore, _campaignBuild.CampaignName, subtitle, existingName);
            modal.Confirmed += name =>
            {
                var campaignId = _campaignBuild.CampaignId;
                // The snapshot covers all slot aspects. The cover is captured before the save call
                // so its path can be stored with the entry.
                var snapshot = _sceneSnapshots.Build(name, null, SlotAspect.All);
                var coverImagePath = CaptureCampaignCover(name);

                // The encounter path saves under the encounter and target. The main path saves the
                // target's version and still passes the encounter id along. Both pass settings
                // built from the store at the moment of confirm.
                if (forEncounter)
                    _campaignEdit.SavePostFxForEncounter(campaignId, _campaignBuild.EncounterId,
                        _campaignBuild.TargetId, name, coverImagePath, BuildPostFxSettings(), snapshot);
                else
                    _campaignEdit.SavePostFx(campaignId, _campaignBuild.TargetId, name,
                        coverImagePath, BuildPostFxSettings(), snapshot, _campaignBuild.EncounterId);

                // Session values are read above, before ExitCampaignMode calls End. Afterwards
                // control goes to the supplied continuation, or to the Campaign screen when there
                // is none.
                modal.RemoveFromHierarchy();
                ExitCampaignMode();

                if (afterSave != null) afterSave();
                else _router.Show(ScreenId.Campaign);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private string CaptureCampaignCover(string name)
        {
            // 512×512 mirrors OutfitLibraryPresenter's PNG cover (bg-fill + center-crop reads
            // cleanly in a row of panels). Never fatal — a missing cover just leaves the
            // construct panel empty, the modal already validated the name.
            var thumbnailPng = _thumbnailCapture?.CapturePng(512, 512);
            // An empty array is treated like a failed capture and returns a null cover path. A
            // missing thumbnail store also yields null.
            if (thumbnailPng == null || thumbnailPng.Length == 0) return null;
            return _thumbnailStore?.Save(thumbnailPng, name);
        }

        private List<CampaignPostFxSettingDto> BuildPostFxSettings()
        {
            var settings = new List<CampaignPostFxSettingDto>();
            // Only exactly-zero intensities are skipped. Values are formatted with up to two
            // decimals: 0.5 gives "Intensity 0.5", 0.333 gives "Intensity 0.33", and 0.001 is kept
            // as "Intensity 0".
            void add(string label, float intensity)
            {
                if (intensity != 0f)
                    settings.Add(new CampaignPostFxSettingDto { label = label, value = $"Intensity {intensity:0.##}" });
            }
            add("Color", _store.Color.Intensity);
            add("Bloom", _store.Bloom.Intensity);
            add("Distortion", _store.Distortion.Intensity);
            add("Vignette", _store.Vignette.Intensity);
            return settings;
        }

        private void ExitCampaignMode()
        {
            // Reverses EnterCampaignMode: all four groups are shown again, the normal theme is
            // restored, the header is reset to PostFX and the label to Main Library.
            _view.SetFeatureGroupsVisible(true, true, true, true);
            _view.SetCampaignBuildTheme(false);
            _view.SetHeaderTitle(_languageStore.Translate("PostFX"));
            _view.SetLibraryLabel(" - " + _languageStore.Translate("Main Library"));
            // The guard is cleared before the session ends, so later back navigation is no longer
            // intercepted by the leave prompt.
            _navigationGuard.Clear();
            _campaignBuild.End();
        }

        public void Dispose()
        {
            _view.EffectSelected -= OnEffectSelected;
            _view.FeatureSelected -= OnFeatureSelected;
            _view.ColorChanged -= OnColorChanged;
            _view.BloomChanged -= OnBloomChanged;
            _view.DistortionChanged -= OnDistortionChanged;
            _view.VignetteChanged -= OnVignetteChanged;
            _view.SaveRequested -= OnSaveRequested;
            _view.ScreenshotRequested -= OnScreenshotRequested;
            _view.BackRequested -= OnBackRequested;
            _store.Changed -= OnStoreChanged;
            _equipmentStore.Changed -= OnStoreChanged;
            // Disposing during a campaign build restores the view and ends the shared campaign
            // session as well.
            if (_campaignBuild.Active) ExitCampaignMode();
        }
    }
}
