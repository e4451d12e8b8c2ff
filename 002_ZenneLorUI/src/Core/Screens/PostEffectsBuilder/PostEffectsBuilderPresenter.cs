using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Screens.Play;
using VelvoVo.ZenneLor.UI.Screens.SceneBuilder;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.PostEffectsBuilder
{
    /// <summary>
    /// Drives the PostFX builder — pushes slider changes into the store and routes the bottom feature bar.
    /// </summary>
    public sealed class PostEffectsBuilderPresenter : IDisposable
    {
        private readonly PostEffectsBuilderView _view;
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
        private PeEffect _activeEffect;

        public PostEffectsBuilderPresenter(PostEffectsBuilderView view, ScreenRouter router, ILogger logger,
                                           PostEffectsStore store, EquipmentStore equipmentStore,
                                           SetColorAdjustmentsUseCase setColor, SetBloomUseCase setBloom,
                                           SetDistortionUseCase setDistortion, SetVignetteUseCase setVignette,
                                           SaveSceneUseCase saveScene, SceneSnapshotBuilder sceneSnapshots,
                                           IThumbnailCapture thumbnailCapture, IThumbnailStore thumbnailStore,
                                           DraftStore draftStore, SetDraftNameUseCase setDraftName,
                                           IFileBrowser fileBrowser, OutfitStore outfitStore, LoadOutfitsUseCase loadOutfits,
                                           CampaignBuildSession campaignBuild, CampaignEditUseCase campaignEdit,
                                           NavigationGuard navigationGuard,
                                           BackNavigator backNavigator, BuilderEntryIntent builderEntry,
                                           BuilderSelectionStore builderSelectionStore, PeEffect? initialEffect = null)
        {
            _view = view;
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
            if (initialEffect.HasValue) _activeEffect = initialEffect.Value;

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
            _store.Changed += OnStoreChanged;
            _equipmentStore.Changed += OnStoreChanged;

            // A PostFX card opens this builder in campaign mode.
            if (_campaignBuild.Active) EnterCampaignMode();

            Render();
            _ = _loadOutfits.ExecuteAsync();
        }

        private void Render()
        {
            _view.Render(new PostEffectsBuilderViewState
            {
                ActiveEffect = _activeEffect,
                Color = _store.Color,
                Bloom = _store.Bloom,
                Distortion = _store.Distortion,
                Vignette = _store.Vignette,
                FeatureCounts = FeatureBarCounts.From(_equipmentStore, _store),
                ActiveEffects = ActiveEffectsOf(_store)
            });
        }

        internal static IReadOnlyCollection<PeEffect> ActiveEffectsOf(PostEffectsStore store)
        {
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
            // A campaign PostFX build stays on its one effect panel: the other feature buttons are inert.
            if (_campaignBuild.Active) return;

            switch (feature)
            {
                case PeFeature.Everything:
                    // "Everything Equipped" is the destination reachable two ways (DESIGN_01_SPEC §8.6): by
                    // holding a LIBRARY-tray select (Costume/Gear/Location/Environment), or here by tapping
                    // PostFX. Both route to the builder on which the user last highlighted (BuilderRouting),
                    // defaulting to Gear — a later tap on another carousel switches to that aspect's Everything card.
                    var target = BuilderRouting.ScreenForAspect(_builderSelectionStore.LastAspect);
                    _logger.Log($"[PostEffectsBuilder] Feature Everything — routing to {target}'s Everything Equipped.");
                    _builderEntry.RequestEverythingEquipped();
                    _router.Show(target, true);
                    break;
                case PeFeature.Person:
                    OpenBuilderOn(SlotAspect.Person);
                    break;
                case PeFeature.Gear:
                    OpenBuilderOn(SlotAspect.Gear);
                    break;
                case PeFeature.Location:
                    OpenBuilderOn(SlotAspect.Location);
                    break;
                case PeFeature.Environment:
                    OpenBuilderOn(SlotAspect.Environment);
                    break;
            }
        }

        // GH-068/GH-077 Build-flow model (post-GH-096): Gear is the base builder (decided 2026-05-19); every other
        // builder is an entry-intent reached from its own library. Each flow on its own DIRTY BOARD — no fallback
        // to the wearer's prior state.

        /// <summary>
        /// A PostFX → non-PostFX builder pick. Routes to that aspect's builder, resuming the slot last
        /// highlighted there when one is recorded.
        /// </summary>
        private void OpenBuilderOn(SlotAspect aspect)
        {
            // DESIGN_01_SPEC §8.6 / DD-053: jump from PostFX to any other builder's INITIAL page
            // (VIEW MODE, library collapsed, origin's eye pressed). The user reaches the Library
            // from the origin's eye icon — Everything does NOT auto-open. DD-109 (2026-07-20): unified
            // through BuilderEntryIntent (a stale LocationLodMode reset was removed with the Location build
            // reset) and BuilderRouting — see Core/Navigation/BuilderRouting.cs.
            var target = BuilderRouting.ScreenForAspect(aspect);
            if (_builderSelectionStore.TryGetLastSlot(aspect, out var lastSlot))
                _builderEntry.Request(aspect, lastSlot, 0);
            else
                _builderEntry.Request(aspect);
            _logger.Log($"[PostEffectsBuilder] Feature {aspect} — routing to {target}.");
            _router.Show(target, true);
        }

        private void OnColorChanged(ColorAdjustmentsState s) => _setColor.Execute(s);
        private void OnBloomChanged(BloomState s) => _setBloom.Execute(s);
        private void OnDistortionChanged(DistortionState s) => _setDistortion.Execute(s);
        private void OnVignetteChanged(VignetteState s) => _setVignette.Execute(s);
        private void OnStoreChanged() => Render();
        private void OnSaveRequested()
        {
            // A campaign PostFX build brings the result back as a save-progress sheet (not Save Scene).
            if (_campaignBuild.Active) { OpenCampaignSaveModal(); return; }
            var scene = _draftStore.SceneName;
            var modal = new SaveSceneModal(scene, "Quick Save");
            // DD-090 / Bugfix 2026-07-23 — see PersonBuilderView.SaveRequested for the rationale.
            var saving = false;
            modal.Confirmed += (name, aspect) =>
            {
                if (saving) return;
                SaveOverwritePrompt.Run(_view, _outfitStore, name, aspect,
                    match => _ = SaveAsync(name, aspect, match?.id), modal, null);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);

            async Task SaveAsync(string name, SlotAspect aspect, string overwriteId)
            {
                if (saving) return;
                saving = true;
                _setDraftName.Execute(name);
                // DD-048 — see PersonBuilderView.SaveRequested for the rationale.
                var isUnit = aspect == SlotAspect.Person || aspect == SlotAspect.Unit;
                var overwrite = overwriteId ?? (isUnit ? _draftStore.SceneId : null);
                var thumbnail = _thumbnailCapture?.CapturePng(512, 512, aspect);
                var result = await _saveScene.ExecuteAsync(name, thumbnail, overwrite, aspect, isUnit);
                if (!result.IsSuccess)
                {
                    _logger.LogWarning($"[PostEffectsBuilder] Save failed: {result.Error}");
                    modal.ShowError(result.Error);
                    saving = false;
                    return;
                }
                modal.RemoveFromHierarchy();
                _logger.Log($"[PostEffectsBuilder] Saved '{name}' as {aspect} ({result.Value}).");
                _ = _loadOutfits.ExecuteAsync();
            }
        }

        private async void OnScreenshotRequested()
        {
            var png = _thumbnailCapture?.CapturePng(1920, 1080, SlotAspect.Person);
            if (png == null)
            {
                _logger.LogWarning("[PostEffectsBuilder] Screenshot failed: no capture available.");
                return;
            }

            var suggested = $"scene-screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            var path = await _fileBrowser.SaveFileAsync("Save Screenshot", suggested, "png", png);
            if (string.IsNullOrEmpty(path)) { _logger.Log("[PostEffectsBuilder] Screenshot cancelled."); return; }
            _logger.Log($"[PostEffectsBuilder] Screenshot saved to '{path}'.");
        }

        private void OnBackRequested()
        {
            _backNavigator.GoBack();
        }

        /// <summary>
        /// Asks whether to save the edited campaign PostFX before leaving; OK saves and then runs <paramref name="navigate"/>,
        /// Cancel exits the build and navigates (Campaign Log Save Router brief).
        /// </summary>
        private void PromptLeaveCampaignBuild(System.Action navigate)
        {
            var confirm = new ConfirmModal(
                "Would you like to save your PostFX before leaving?", "Save", "Discard", true,
                null);
            confirm.Confirmed += () =>
            {
                confirm.RemoveFromHierarchy();
                OpenCampaignSaveModal(afterSave: navigate);   // save, then navigate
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
        /// CAMPAIGN ONLY — reconfigures this builder as a campaign PostFX builder launched from a Campaign card
        /// (Campaign Log Save Router brief): single PostFx feature button, campaign theme, Shift back, and a
        /// guard that asks to save before leaving. Effect maths unchanged.
        /// </summary>
        private void EnterCampaignMode()
        {
            // View Mode: no editable category (the effect sliders are gone) — library collapsed, all categories shown.
            _view.SetFeatureGroupsVisible(false, false, false, true);
            _view.SetCampaignBuildTheme(true);
            _view.SetHeaderTitle(!string.IsNullOrWhiteSpace(_campaignBuild.TargetName) ? _campaignBuild.TargetName : "Unsaved PostFX");
            _view.SetLibraryLabel(" - " + _campaignBuild.CampaignName);
            _navigationGuard.Set(PromptLeaveCampaignBuild);
            _activeEffect = PeEffect.Color;
        }

        /// <summary>CAMPAIGN ONLY — captures the session and shows the sheet's save-progress modal.</summary>
        private void OpenCampaignSaveModal(Action afterSave = null)
        {
            var scene = _campaignBuild.IsNew ? "Save - PostFX" : "Save - " + _campaignBuild.TargetName;
            var modal = new CampaignSaveModal(_campaignBuild.CampaignName, scene, _campaignBuild.TargetName);
            modal.Confirmed += name =>
            {
                var equipped = _sceneSnapshots.Build(name, null, SlotAspect.All);
                var cover = CaptureCampaignCover(name);   // campaign card thumbnail imagery
                _campaignEdit.SavePostFx(_campaignBuild.CampaignId, _campaignBuild.TargetId, name, cover, BuildPostFxSettings(),
                    equipped, _campaignBuild.EncounterId);   // replaces this PostFx card (BUG 6)
                modal.RemoveFromHierarchy();
                ExitCampaignMode();
                if (afterSave != null) afterSave();   // Campaign Log: navigate back to Campaign
                else _router.Show(ScreenId.Campaign, true);
            };
            modal.Cancelled += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        /// <summary>Campaign save: render the campaign card cover (512 mini-3D) and save it as a scene thumbnail.</summary>
        private string CaptureCampaignCover(string name)
        {
            var png = _thumbnailCapture?.CapturePng(512, 512, SlotAspect.Person);   // head, zoom applied
            if (png == null || png.Length == 0) return null;
            return _thumbnailStore?.Save(png, name);
        }

        /// <summary>Campaign PostFX settings — one row per active post effect.</summary>
        private List<CampaignPostFxSettingDto> BuildPostFxSettings()
        {
            var settings = new List<CampaignPostFxSettingDto>();
            Add("Color", _store.Color.Intensity);
            Add("Bloom", _store.Bloom.Intensity);
            Add("Distortion", _store.Distortion.Intensity);
            Add("Vignette", _store.Vignette.Intensity);
            void Add(string label, float intensity)
            {
                if (intensity != 0f) settings.Add(new CampaignPostFxSettingDto { label = label, value = $"Intensity {intensity:0.##}" });
            }
            return settings;
        }

        /// <summary>Restores the shared builder to its normal state once the campaign edit session is finished.</summary>
        private void ExitCampaignMode()
        {
            _view.SetFeatureGroupsVisible(true, true, true, true);
            _view.SetCampaignBuildTheme(false);
            _view.SetHeaderTitle("PostFX");
            _view.SetLibraryLabel(" - Main Library");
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
            if (_campaignBuild.Active) ExitCampaignMode();
        }
    }
}
