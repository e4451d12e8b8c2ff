/*
 * Builds the app's whole object graph once at startup and sends the user to the first screen.
 * Start creates adapters, stores and use cases in dependency order, then packs them into a
 * GameContext that each screen module registers against. It then authenticates, either from a
 * command-line launcher token or from the stored session, before showing Login, EnterKey or the
 * outfit builder. After that, Unity callbacks tick the shared DraftAutosave and SessionReconnector
 * every frame and flush the autosave on pause and quit. Handlers on the router and session store
 * start or stop the AR session, restore the draft on the first in-app screen, and react to
 * sign-out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelvoVo.ZenneLor.AR;
using VelvoVo.ZenneLor.App.Bootstrap.Screens;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Layout;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.Core.Settings;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.Runtime.Adapters.AR;
using VelvoVo.ZenneLor.Runtime.Adapters.Auth;
using VelvoVo.ZenneLor.Runtime.Adapters.Campaign;
using VelvoVo.ZenneLor.Runtime.Adapters.Clock;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using VelvoVo.ZenneLor.Runtime.Adapters.Files;
using VelvoVo.ZenneLor.Runtime.Adapters.Http;
using VelvoVo.ZenneLor.Runtime.Adapters.Inventory;
using VelvoVo.ZenneLor.Runtime.Adapters.Layout;
using VelvoVo.ZenneLor.Runtime.Adapters.Licensing;
using VelvoVo.ZenneLor.Runtime.Adapters.Logging;
using VelvoVo.ZenneLor.Runtime.Adapters.Media;
using VelvoVo.ZenneLor.Runtime.Adapters.Outfits;
using VelvoVo.ZenneLor.Runtime.Adapters.PostEffects;
using VelvoVo.ZenneLor.Runtime.Adapters.Scenes;
using VelvoVo.ZenneLor.Runtime.Adapters.Security;
using VelvoVo.ZenneLor.Runtime.Adapters.Storage;
using VelvoVo.ZenneLor.Runtime.Adapters.Settings;
using VelvoVo.ZenneLor.Runtime.Adapters.Updates;
using VelvoVo.ZenneLor.Runtime.Capture;
using VelvoVo.ZenneLor.Runtime.Config;
using VelvoVo.ZenneLor.UI;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap
{
    /// <summary>
    /// The thin shell: wires every layer into one <see cref="ScreenRouter"/> and hands it to
    /// each feature screen's module. Nothing gameplay lives here.
    /// </summary>
    public sealed class GameBootstrapper : MonoBehaviour
    {
        /// <summary>
        /// Passed to the HTTP client and the update installer, so it must be assigned in the scene
        /// before Start runs.
        /// </summary>
        [SerializeField] private AppConfig _appConfig;
        /// <summary>
        /// Handed to UiCompositionRoot, which builds the ScreenRouter from it and the root template
        /// below.
        /// </summary>
        [SerializeField] private UIDocument _uiDocument;
        [SerializeField] private VisualTreeAsset _rootTemplate;
        /// <summary>
        /// Each entry maps a route Id to its template through ToDictionary in Start. A duplicate Id
        /// makes that call throw, and Start stops before any screen is registered.
        /// </summary>
        [SerializeField] private ScreenEntry[] _screens;

        // Scene references rather than component queries — most are disabled at wiring time, and
        // FindAnyObjectByType skips those.
        [SerializeField] private Volume _globalVolume;
        /// <summary>
        /// Given to the thumbnail capture. When it is null, Start only logs a warning and captures
        /// go ahead without it.
        /// </summary>
        [SerializeField] private Camera _resultCamera;

        // The bodies of the text the sign-up screen's agreement views show.
        [SerializeField] private TextAsset _eulaText;
        /// <summary>
        /// Its text is keyed as "biometric_consent" in GameContext.AgreementTexts. If it is unset,
        /// that key holds null and an error is logged.
        /// </summary>
        [SerializeField] private TextAsset _biometricNoticeText;

        /// <summary>
        /// Set in Start before the thumbnail capture is built. The capture's lambda reads this
        /// field on every capture, so a missing object yields a null texture instead of an
        /// exception.
        /// </summary>
        private GardaVoeraWin _gardaVoera;
        /// <summary>
        /// Shared by the AR use cases and the ScreenChanged handler, which reads its Status to
        /// decide between starting and stopping the session.
        /// </summary>
        private ArSessionStore _arSessionStore;
        private StartArSessionUseCase _startArSessionUseCase;
        private StopArSessionUseCase _stopArSessionUseCase;
        private ScreenRouter _router;
        /// <summary>
        /// The logged-in state seen at the previous SessionStore.Changed event. Comparing it with
        /// the current state detects the moment a user goes from logged in to logged out.
        /// </summary>
        private bool _wasLoggedIn;
        private SessionStore _sessionStore;
        /// <summary>
        /// Ticked in Update, flushed on quit and pause, and resumed only after the first draft
        /// restore finishes.
        /// </summary>
        private DraftAutosave _draftAutosave;
        private LoadUserContentUseCase _loadUserContentUseCase;
        private RefreshSessionUseCase _refreshSessionUseCase;
        private AccountSecretProvider _accountSecrets;
        private JwtClaimsReader _jwtClaimsReader;
        private SessionTokenStore _sessionTokenStore;
        /// <summary>
        /// Ticked every frame. The HTTP client's onUnreachable callback reports to it, so a lost
        /// connection is picked up here.
        /// </summary>
        private SessionReconnector _sessionReconnector;
        private RestoreDraftUseCase _restoreDraftUseCase;
        private StartNewCharacterUseCase _startNewCharacterUseCase;
        private ResetPostEffectsUseCase _resetPostEffectsUseCase;
        private SaveDraftUseCase _saveDraftUseCase;
        /// <summary>
        /// Only created when the scene has an ArSessionController with a FaceController. OnDestroy
        /// disposes it.
        /// </summary>
        private FaceFollowDistortionDriver _faceFollowDistortion;

        /// <summary>
        /// Both ticks use unscaled time, so autosave and reconnect timers keep running while
        /// Time.timeScale is 0.
        /// </summary>
        private void Update()
        {
            _draftAutosave?.Tick(Time.unscaledDeltaTime);
            _sessionReconnector?.Tick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Writes any autosave still waiting for its delay, so edits made just before quitting are
        /// kept.
        /// </summary>
        private void OnApplicationQuit() => _draftAutosave?.FlushPending();

        private void OnApplicationPause(bool paused)
        {
            // Mobile kills a backgrounded app without warning; a pause is the last reliable
            // moment to keep the autosave's promise.
            if (paused) _draftAutosave?.FlushPending();
        }

        /// <summary>
        /// The driver is the only object here that needs explicit disposal. The null check covers
        /// scenes without a face controller.
        /// </summary>
        private void OnDestroy() => _faceFollowDistortion?.Dispose();

        /// <summary>
        /// Runs once. Every await below yields back to Unity, so Update can tick the autosave and
        /// reconnector before authentication finishes. Those fields are null until assigned, which
        /// is why Update uses null-conditional calls.
        /// </summary>
        private async void Start()
        {
            var logger = new UnityLogger("ZenneLor");

            // Runs first, before the secure key store or any repository or preference object below
            // is created.
            new ProductRenameMigration(logger).Run();

            var clock = new SystemClock();
            var secureKeyStore = SecureKeyStoreFactory.Create(logger);
            _sessionTokenStore = new SessionTokenStore(secureKeyStore, logger);

            // The refresh lambda below reads this field each time it is called, not when it is
            // created. So it uses the RefreshSessionUseCase assigned further down, once that
            // assignment has run.
            _refreshSessionUseCase = null;
            // Every repository built from httpClient shares this wrapper. It retries through a
            // session refresh only when ExecuteAsync returns Refreshed, and reports unreachable
            // servers to the reconnector.
            var httpClient = new SessionRefreshingApiClient(
                new UnityApiClient(_appConfig, _sessionTokenStore), _sessionTokenStore,
                async () => await _refreshSessionUseCase.ExecuteAsync()
                    == SessionRefreshOutcome.Refreshed,
                onUnreachable: () => _sessionReconnector.ReportUnreachable());
            var authService = new AuthService(httpClient);
            _jwtClaimsReader = new JwtClaimsReader();
            var inventoryRepository = new UnityInventoryRepository(httpClient);
            var inventoryCache = new FileInventoryCache(_sessionTokenStore, _jwtClaimsReader, logger);
            var itemAdminRepository = new UnityItemAdminRepository(httpClient);
            var assetBundleRepository = new UnityAssetBundleRepository(httpClient);
            IRemoteOutfitCatalog remoteOutfitCatalog =
                new UnityOutfitRepository(httpClient);
            var outfitRepository =
                new LocalOutfitRepository(_sessionTokenStore, _jwtClaimsReader, logger);
            IOutfitRepository outfits = outfitRepository;

            _gardaVoera = UnityEngine.Object.FindAnyObjectByType<GardaVoeraWin>();
            var sceneThumbnailCapture = new ArViewportThumbnailCapture(
                () => _gardaVoera != null ? _gardaVoera.targetTexture : null, _resultCamera);
            var imageLoader = new UnityImageLoader();
            var slotAnchors = UnityEngine.Object.FindAnyObjectByType<SlotAnchors>();
            var bundleDownloadRepository = new UnityBundleDownloadRepository(httpClient);
            var bundleGrantRepository = new UnityBundleGrantRepository(httpClient);
            _accountSecrets = new AccountSecretProvider(secureKeyStore, authService, logger);
            // Resolved once and shared: the bundle key provider gets the binding itself, and the
            // gear mounter gets its fingerprint.
            var deviceBinding = DeviceBinding.Resolve(secureKeyStore, logger);
            var bundleKeyProvider = new BundleKeyProvider(_accountSecrets,
                _sessionTokenStore, _jwtClaimsReader, deviceBinding, logger);
            // One fetcher serves both the encrypted loader and the gear mounter, so both download
            // bundles the same way.
            var bundleFetcher = new PresignedBundleFetcher(bundleDownloadRepository,
                UnityHttpBytes.GetAsync, logger);
            var encryptedBundleLoader = new EncryptedBundleLoader(bundleGrantRepository,
                bundleKeyProvider, bundleFetcher, logger);
            var gearMounter = new UnityGearMounter(slotAnchors, bundleFetcher, encryptedBundleLoader,
                DeviceBinding.Fingerprint(deviceBinding), logger);
            var fileBrowser = new StandaloneFileBrowserAdapter();
            var fileDropSource = new NativeFileDropSource(logger);
            var thumbnailStore = new UnityThumbnailStore();
            var userContentRepository = new UnityUserContentRepository(_sessionTokenStore,
                _jwtClaimsReader, logger);
            var layoutPreferences = new PlayerPrefsLayoutPreferences();
            var editModePreferences = new PlayerPrefsEditModePreferences();
            var scenePreferences = new PlayerPrefsScenePreferences();
            var campaignPreferences = new PlayerPrefsCampaignPreferences();
            var hotkeyPreferences = new PlayerPrefsHotkeyPreferences();
            // Null unless the command line holds "--token" followed by a value. It decides both
            // the authentication path below and the second argument to UpdateStore.
            var launcherToken = GetLauncherToken();
            var appReleaseRepository = new UnityAppReleaseRepository(httpClient);
            var appUpdateInstaller = new UnityAppUpdateInstaller(_appConfig, logger);

            // Each missing scene dependency only logs a warning, so startup continues with the
            // matching feature degraded.
            if (slotAnchors == null)
                logger.LogWarning("[Bootstrap] No SlotAnchors found in scene — equip will fail until one is added.");

            if (_gardaVoera == null)
                logger.LogWarning("[Bootstrap] No GardaVoeraWin found in scene — scene thumbnails will be empty.");

            if (_resultCamera == null)
                logger.LogWarning("[Bootstrap] GameBootstrapper has no Result Camera — save thumbnails will show the whole view, post effects included.");

            if (!CaptureLayers.AllDefined)
                logger.LogWarning("[Bootstrap] A capture layer is missing from Tags and Layers — save thumbnails will show more than the save holds.");

            // The serialized reference wins. The scene search is a fallback and, as noted on the
            // field, cannot see disabled objects.
            var volume = _globalVolume != null ? _globalVolume : UnityEngine.Object.FindAnyObjectByType<Volume>();
            var volumeProfile = volume != null ? volume.sharedProfile : null;
            if (volumeProfile == null)
                logger.LogWarning("[Bootstrap] No global Volume / VolumeProfile — post-effect sliders will be no-ops until one is wired in.");
            // Built even when the profile is null, and the warning above states that the sliders
            // then do nothing.
            var postEffectsService = new UnityPostEffectsService(volumeProfile, logger);

            _sessionStore = new SessionStore();
            _arSessionStore = new ArSessionStore();
            var inventoryStore = new InventoryStore();
            var userContentStore = new UserContentStore();
            var equipmentStore = new EquipmentStore();
            var postEffectsStore = new PostEffectsStore();
            var outfitStore = new OutfitStore();
            var gearLoadStore = new GearLoadStore();
            // Unlike the other stores, this one receives its preferences directly.
            var campaignStore = new CampaignStore(campaignPreferences);
            var layoutStore = new LayoutStore();
            var editModeStore = new EditModeStore();
            // The draft store depends on the equipment store, so the equipment store has to exist
            // first.
            var draftStore = new DraftStore(equipmentStore);
            var builderSelectionStore = new BuilderSelectionStore();
            var hotkeyStore = new HotkeyStore();
            // The second argument is true only when a launcher token was passed on the command
            // line.
            var updateStore = new UpdateStore(Application.version, launcherToken != null);

            var loginUseCase = new LoginUseCase(authService, _sessionTokenStore, _sessionStore,
                _jwtClaimsReader, clock, logger);
            var changePasswordUseCase = new ChangePasswordUseCase(authService, _sessionTokenStore,
                _sessionStore, _jwtClaimsReader, clock, logger);
            var resumeOfflineSessionUseCase = new ResumeOfflineSessionUseCase(_sessionTokenStore,
                _sessionStore, _jwtClaimsReader, clock, logger);
            // The shared HTTP client's refresh callback starts working from this assignment on.
            // RefreshSessionUseCase also receives the offline-resume use case as its fallback.
            _refreshSessionUseCase = new RefreshSessionUseCase(authService, _sessionTokenStore,
                _sessionStore, _jwtClaimsReader, clock, resumeOfflineSessionUseCase, logger);
            var bootstrapSessionUseCase = new BootstrapSessionUseCase(_sessionTokenStore,
                _refreshSessionUseCase, resumeOfflineSessionUseCase, logger);
            var logoutUseCase = new LogoutUseCase(_sessionTokenStore, _sessionStore, logger);
            var validateLauncherTokenUseCase = new ValidateLauncherTokenUseCase(authService,
                _sessionTokenStore, _sessionStore, _jwtClaimsReader, clock, logger);
            var registerUseCase = new RegisterUseCase(authService, _sessionTokenStore, _sessionStore,
                _jwtClaimsReader, clock, Application.version, logger);
            var redeemProductKeyUseCase = new RedeemProductKeyUseCase(authService, _sessionTokenStore,
                _sessionStore, _jwtClaimsReader, clock, logger);
            var requestPasswordResetUseCase = new RequestPasswordResetUseCase(authService, logger);
            var resetPasswordUseCase = new ResetPasswordUseCase(authService, logger);
            var loadInventoryUseCase = new LoadInventoryUseCase(inventoryRepository, inventoryCache,
                inventoryStore, _sessionStore, logger);
            // Combines session refresh and inventory loading, so a reconnect can refresh the
            // session and reload the inventory in one step.
            _sessionReconnector = new SessionReconnector(_sessionStore, _refreshSessionUseCase,
                loadInventoryUseCase, logger);
            _loadUserContentUseCase = new LoadUserContentUseCase(userContentRepository, userContentStore,
                _sessionTokenStore, _jwtClaimsReader, logger);
            var setItemFlagsUseCase = new SetItemFlagsUseCase(itemAdminRepository, inventoryStore,
                _sessionStore, logger);
            var appendItemNoteUseCase = new AppendItemNoteUseCase(itemAdminRepository, _sessionStore, logger);
            var loadItemWorkflowTagsUseCase = new LoadItemWorkflowTagsUseCase(itemAdminRepository,
                _sessionStore, logger);
            var setItemWorkflowFlagsUseCase = new SetItemWorkflowFlagsUseCase(itemAdminRepository,
                _sessionStore, logger);
            var saveItemTransformUseCase = new SaveItemTransformUseCase(assetBundleRepository,
                _sessionStore, logger);
            var setColorableNamesUseCase = new SetColorableNamesUseCase(assetBundleRepository,
                _sessionStore, logger);
            var saveItemDetailsUseCase = new SaveItemDetailsUseCase(itemAdminRepository, inventoryStore,
                _sessionStore, logger);
            var equipItemUseCase = new EquipItemUseCase(gearMounter, equipmentStore,
                gearLoadStore, _sessionStore, assetBundleRepository, logger);
            var equipUploadedItemUseCase = new EquipUploadedItemUseCase(
                gearMounter, equipmentStore, gearLoadStore, logger);
            var deleteUploadedItemUseCase = new DeleteUploadedItemUseCase(
                userContentRepository, userContentStore, gearMounter, equipmentStore, logger);
            var unequipItemUseCase = new UnequipItemUseCase(gearMounter, equipmentStore, logger);
            var sceneGearUseCase = new SceneGearUseCase(equipmentStore, gearMounter);
            var setSubslotTransformUseCase = new SetSubslotTransformUseCase(gearMounter, equipmentStore);
            var setSubslotColorUseCase = new SetSubslotColorUseCase(gearMounter, equipmentStore);
            var uploadGearItemUseCase = new UploadGearItemUseCase(gearMounter,
                equipmentStore, gearLoadStore, _sessionStore, userContentRepository, userContentStore, logger);
            var setColorAdjustmentsUseCase = new SetColorAdjustmentsUseCase(postEffectsStore,
                postEffectsService);
            var setBloomUseCase = new SetBloomUseCase(postEffectsStore, postEffectsService);
            var setDistortionUseCase = new SetDistortionUseCase(postEffectsStore, postEffectsService);
            var setVignetteUseCase = new SetVignetteUseCase(postEffectsStore, postEffectsService);
            _resetPostEffectsUseCase = new ResetPostEffectsUseCase(postEffectsStore, postEffectsService);
            var applyPostEffectsUseCase = new ApplyPostEffectsUseCase(postEffectsStore, postEffectsService);
            // One snapshot builder reads the equipment and post-effect stores. Scene saves, draft
            // saves and the GameContext all share it.
            var draftSnapshotBuilder = new SceneSnapshotBuilder(equipmentStore, postEffectsStore);
            var saveSceneUseCase = new SaveSceneUseCase(outfits, draftSnapshotBuilder, draftStore,
                scenePreferences, logger);
            _saveDraftUseCase = new SaveDraftUseCase(draftSnapshotBuilder, draftStore, scenePreferences);
            var setDraftNameUseCase = new SetDraftNameUseCase(draftStore, _saveDraftUseCase);
            var selectDraftSceneUseCase = new SelectDraftSceneUseCase(draftStore);
            _startNewCharacterUseCase = new StartNewCharacterUseCase(gearMounter, equipmentStore, draftStore);
            var importServerOutfitsUseCase = new ImportServerOutfitsUseCase(outfitRepository,
                remoteOutfitCatalog, imageLoader, _sessionTokenStore, _jwtClaimsReader, logger);
            var loadOutfitsUseCase = new LoadOutfitsUseCase(outfits, outfitStore,
                importServerOutfitsUseCase, logger);
            var deleteOutfitUseCase = new DeleteOutfitUseCase(outfits, outfitStore, draftStore, logger);
            var renameOutfitUseCase = new RenameOutfitUseCase(outfits, outfitStore, draftStore, logger);
            var exportOutfitUseCase = new ExportOutfitUseCase(outfitRepository, logger);
            // Needs nearly every store and the inventory and user-content loaders, because loading
            // an outfit re-mounts gear, reapplies post effects and updates the draft and builder
            // selection.
            var loadOutfitUseCase = new LoadOutfitUseCase(gearMounter, equipmentStore,
                gearLoadStore, inventoryStore, userContentStore, loadInventoryUseCase,
                _loadUserContentUseCase, postEffectsStore, postEffectsService, draftStore,
                builderSelectionStore, logger);
            var importOutfitArchiveUseCase = new ImportOutfitArchiveUseCase(outfitRepository,
                loadOutfitUseCase, selectDraftSceneUseCase, logger);
            var importOutfitFileUseCase = new ImportOutfitFileUseCase(outfitRepository, outfits,
                outfitStore, loadOutfitsUseCase, logger);
            // Loads the draft's outfit through loadOutfitUseCase. It is only run from
            // RestoreCurrentDraftAsync, after the first in-app screen appears.
            _restoreDraftUseCase = new RestoreDraftUseCase(scenePreferences,
                loadOutfitUseCase, draftStore, logger);
            var assignHotkeyUseCase = new AssignHotkeyUseCase(hotkeyStore, hotkeyPreferences);
            var loadHotkeysUseCase = new LoadHotkeysUseCase(hotkeyStore, hotkeyPreferences);
            var selectHotbarUseCase = new SelectHotbarUseCase(hotkeyStore, hotkeyPreferences);
            var recordBuilderSelectionUseCase = new RecordBuilderSelectionUseCase(builderSelectionStore);
            var campaignEditUseCase = new CampaignEditUseCase(campaignStore);
            // Watches the equipment and post-effect stores and saves through the same
            // SaveDraftUseCase the sign-out path uses.
            _draftAutosave = new DraftAutosave(equipmentStore, postEffectsStore, _saveDraftUseCase);
            var setPrimaryNavSizeUseCase = new SetPrimaryNavSizeUseCase(layoutStore, layoutPreferences);
            var setSecondaryNavSizeUseCase = new SetSecondaryNavSizeUseCase(layoutStore, layoutPreferences);
            var loadLayoutPreferencesUseCase = new LoadLayoutPreferencesUseCase(layoutStore, layoutPreferences);
            var setEditModeUseCase = new SetEditModeUseCase(editModeStore, editModePreferences);
            var loadEditModePreferenceUseCase = new LoadEditModePreferenceUseCase(editModeStore, editModePreferences);
            var acceptAgreementUseCase = new AcceptAgreementUseCase(authService, _sessionTokenStore,
                _sessionStore, _jwtClaimsReader, clock, Application.version, logger);
            var checkBiometricAgeUseCase = new CheckBiometricAgeUseCase(clock);
            var checkForUpdateUseCase = new CheckForUpdateUseCase(
                appReleaseRepository, appUpdateInstaller, updateStore, AppPlatform.Current, logger);
            var installUpdateUseCase = new InstallUpdateUseCase(appUpdateInstaller, updateStore, logger);
            var cameraPreferences = new CameraPreferences();
            var pipelinePreferences = new PipelinePreferences();
            var arTuningPreferences = new ArTuningPreferences();
            // Without a controller, every AR use case stays null and GameContext passes those
            // nulls to the screen modules.
            var arSessionController = UnityEngine.Object.FindAnyObjectByType<ArSessionController>();
            _startArSessionUseCase = null;
            _stopArSessionUseCase = null;
            SelectCameraUseCase selectCameraUseCase = null;
            SelectInferencePipelineUseCase selectInferencePipelineUseCase = null;
            SetArTuningUseCase setArTuningUseCase = null;
            if (arSessionController != null)
            {
                arSessionController.Initialize(cameraPreferences, pipelinePreferences, arTuningPreferences);
                // Each FaceBlendshapeController gets the controller's FaceController, which may be
                // null here because it is only checked on the next statement.
                foreach (var controller in FindObjectsByType<FaceBlendshapeController>(FindObjectsSortMode.None))
                    controller.Initialize(arSessionController.FaceController);
                if (arSessionController.FaceController != null)
                    _faceFollowDistortion = new FaceFollowDistortionDriver(
                        postEffectsStore, arSessionController.FaceController, postEffectsService);
                else
                    logger.LogWarning("[Bootstrap] ArSessionController has no FaceController — Distortion's Follow Face will do nothing.");
                _startArSessionUseCase = new StartArSessionUseCase(arSessionController, _arSessionStore, logger);
                _stopArSessionUseCase = new StopArSessionUseCase(arSessionController, _arSessionStore, logger);
                selectCameraUseCase = new SelectCameraUseCase(arSessionController, cameraPreferences,
                    _arSessionStore, logger);
                selectInferencePipelineUseCase = new SelectInferencePipelineUseCase(arSessionController,
                    pipelinePreferences, _arSessionStore, logger);
                setArTuningUseCase =
                    new SetArTuningUseCase(arSessionController, arTuningPreferences, logger);
            }
            var navigationHistory = new NavigationHistory();
            var uiComposition = new UiCompositionRoot(_uiDocument);
            // The router comes from the UI composition root. Every handler and module below
            // subscribes to or navigates through this single instance.
            _router = uiComposition.Initialise(_rootTemplate, navigationHistory);
            var navigationGuard = new NavigationGuard();
            var campaignBuildSession = new CampaignBuildSession();
            var builderEntryIntent = new BuilderEntryIntent();
            var playEntryIntent = new PlayEntryIntent();
            var settingsEntryIntent = new SettingsEntryIntent();
            // Uses the same guard and settings intent that GameContext carries, so the update
            // notice and the screens share navigation state.
            uiComposition.BindUpdateNotice(updateStore, _router, navigationGuard, settingsEntryIntent);
            var backNavigator = new BackNavigator(navigationHistory, _router,
                builderEntryIntent, playEntryIntent, navigationGuard);
            var chromeContext = new ScreenChromeContext
            {
                Router = _router, LayoutStore = layoutStore,
                SetPrimaryNavSize = setPrimaryNavSizeUseCase, SetSecondaryNavSize = setSecondaryNavSizeUseCase,
                BuilderSelectionStore = builderSelectionStore,
                SessionStore = _sessionStore,
                GearLoadStore = gearLoadStore,
                NavigationGuard = navigationGuard,
            };
            // Each route's screen comes from the screen assets the scene wires onto
            // GameBootstrapper; that's also the only place a new route gets one — there's no
            // hardcoded template here for a pack's routes to find missing.
            var ctx = new GameContext
            {
                Logger = logger,
                Router = _router,
                Templates = _screens.ToDictionary(e => e.Id, e => e.Template),
                AgreementTexts = new Dictionary<string, string>
                {
                    ["eula"] = ReadAgreementText(_eulaText, nameof(_eulaText), logger),
                    ["biometric_consent"] = ReadAgreementText(_biometricNoticeText, nameof(_biometricNoticeText), logger),
                },
                BuilderEntry = builderEntryIntent,
                PlayEntry = playEntryIntent,
                BackNavigator = backNavigator,
                CampaignBuildSession = campaignBuildSession,
                NavigationGuard = navigationGuard,
                AuthEntry = new AuthEntryIntent(),
                PasswordReset = new PasswordResetIntent(),
                SettingsEntry = settingsEntryIntent, Chrome = chromeContext, SessionStore = _sessionStore, EditModeStore = editModeStore,
                InventoryStore = inventoryStore, UserContentStore = userContentStore, EquipmentStore = equipmentStore,
                PostEffectsStore = postEffectsStore, OutfitStore = outfitStore,
                FileBrowser = fileBrowser, FileDropSource = fileDropSource, GearMounter = gearMounter, ImageLoader = imageLoader,
                CameraPreferences = cameraPreferences,
                PipelinePreferences = pipelinePreferences,
                ArTuningPreferences = arTuningPreferences,
                LoginUseCase = loginUseCase, ChangePasswordUseCase = changePasswordUseCase,
                RegisterUseCase = registerUseCase, RedeemProductKeyUseCase = redeemProductKeyUseCase,
                RequestPasswordResetUseCase = requestPasswordResetUseCase,
                ResetPasswordUseCase = resetPasswordUseCase,
                RefreshSessionUseCase = _refreshSessionUseCase, LogoutUseCase = logoutUseCase,
                SetEditModeUseCase = setEditModeUseCase,
                LoadInventoryUseCase = loadInventoryUseCase, SetItemFlagsUseCase = setItemFlagsUseCase,
                AppendItemNoteUseCase = appendItemNoteUseCase,
                LoadItemWorkflowTagsUseCase = loadItemWorkflowTagsUseCase,
                SetItemWorkflowFlagsUseCase = setItemWorkflowFlagsUseCase,
                SaveItemTransformUseCase = saveItemTransformUseCase,
                SetColorableNamesUseCase = setColorableNamesUseCase,
                SaveItemDetailsUseCase = saveItemDetailsUseCase,
                EquipItemUseCase = equipItemUseCase,
                EquipUploadedItemUseCase = equipUploadedItemUseCase,
                DeleteUploadedItemUseCase = deleteUploadedItemUseCase,
                UnequipItemUseCase = unequipItemUseCase,
                SetSubslotTransformUseCase = setSubslotTransformUseCase,
                SetSubslotColorUseCase = setSubslotColorUseCase,
                UploadGearItemUseCase = uploadGearItemUseCase,
                ArSessionStore = _arSessionStore, StartArSessionUseCase = _startArSessionUseCase,
                StopArSessionUseCase = _stopArSessionUseCase,
                SelectCameraUseCase = selectCameraUseCase,
                SelectInferencePipelineUseCase = selectInferencePipelineUseCase,
                SetArTuningUseCase = setArTuningUseCase,
                SetColorAdjustmentsUseCase = setColorAdjustmentsUseCase,
                SetBloomUseCase = setBloomUseCase,
                SetDistortionUseCase = setDistortionUseCase,
                SetVignetteUseCase = setVignetteUseCase, ResetPostEffectsUseCase = _resetPostEffectsUseCase,
                ApplyPostEffectsUseCase = applyPostEffectsUseCase,
                ThumbnailCapture = sceneThumbnailCapture, ThumbnailStore = thumbnailStore,
                SaveSceneUseCase = saveSceneUseCase,
                SceneSnapshotBuilder = draftSnapshotBuilder, DraftStore = draftStore,
                SetDraftNameUseCase = setDraftNameUseCase, SelectDraftSceneUseCase = selectDraftSceneUseCase,
                StartNewCharacterUseCase = _startNewCharacterUseCase, SceneGearUseCase = sceneGearUseCase, DraftAutosave = _draftAutosave,
                BuilderSelectionStore = builderSelectionStore, RecordBuilderSelectionUseCase = recordBuilderSelectionUseCase,
                LoadOutfitsUseCase = loadOutfitsUseCase, LoadOutfitUseCase = loadOutfitUseCase,
                DeleteOutfitUseCase = deleteOutfitUseCase,
                RenameOutfitUseCase = renameOutfitUseCase,
                ExportOutfitUseCase = exportOutfitUseCase,
                ImportOutfitArchiveUseCase = importOutfitArchiveUseCase,
                ImportOutfitFileUseCase = importOutfitFileUseCase,
                HotkeyStore = hotkeyStore, AssignHotkeyUseCase = assignHotkeyUseCase,
                SelectHotbarUseCase = selectHotbarUseCase,
                CampaignStore = campaignStore, CampaignEditUseCase = campaignEditUseCase,
                AcceptAgreementUseCase = acceptAgreementUseCase,
                CheckBiometricAgeUseCase = checkBiometricAgeUseCase,
                UpdateStore = updateStore, CheckForUpdateUseCase = checkForUpdateUseCase,
                InstallUpdateUseCase = installUpdateUseCase,
            };

            // Each module registers its screens with the router through ctx. This all happens
            // before the first Show call below, so the target route already exists when it is
            // shown.
            LoginScreenModule.Register(ctx);
            ChangePasswordScreenModule.Register(ctx);
            CreateAccountScreenModule.Register(ctx);
            EnterKeyScreenModule.Register(ctx);
            ResetPasswordScreenModule.Register(ctx);
            // The same module is registered twice, under different route ids and slot aspects, to
            // build two separate builder screens.
            SceneBuilderScreenModule.Register(ctx, ScreenId.OutfitListBuilder, SlotAspect.SubslotParent);
            SceneBuilderScreenModule.Register(ctx, ScreenId.SkinBuilder, SlotAspect.Skin);
            PostEffectsBuilderScreenModule.Register(ctx);
            PlayScreenModule.Register(ctx);
            SettingsScreenModule.Register(ctx);
            CampaignScreenModule.Register(ctx);

            // The handler is attached only when both AR use cases exist, so scenes without AR
            // never start or stop a session.
            if (_startArSessionUseCase != null && _stopArSessionUseCase != null)
                _router.ScreenChanged += screenId =>
                {
                    // While the session is Running or Starting, moving to a screen outside the
                    // inclusive range AppScreensBegin..AppScreensEnd stops it.
                    if (_arSessionStore.Status == ArSessionStatus.Running
                        || _arSessionStore.Status == ArSessionStatus.Starting)
                    {
                        if (screenId < ScreenId.AppScreensBegin || screenId > ScreenId.AppScreensEnd)
                            _stopArSessionUseCase.Execute();
                    }
                    else if (screenId > ScreenId.AppScreensBegin && screenId < ScreenId.AppScreensEnd)
                        _startArSessionUseCase.Execute();
                };

            // Stored layout, edit mode and hotkeys are loaded, and post effects reset, before
            // authentication and before the first screen is shown.
            loadLayoutPreferencesUseCase.Execute();
            loadEditModePreferenceUseCase.Execute();
            loadHotkeysUseCase.Execute();
            _resetPostEffectsUseCase.Execute();

            // A consumer running under one supplies its own launcher token; otherwise this
            // code is part of the product, so the session is this build's own stored one.
            bool authenticated;
            if (launcherToken != null)
            {
                var tokenResult = await validateLauncherTokenUseCase.ExecuteAsync(launcherToken);
                // Authenticated only when the call succeeds and its value is true. A failed call
                // or a false value both leave it false at this point.
                authenticated = tokenResult.IsSuccess && tokenResult.Value;

                // No network — not a rejection. Restore the session this host last stored.
                if (!tokenResult.IsSuccess && ServerFailure.IsUnreachable(tokenResult.StatusCode))
                    authenticated = resumeOfflineSessionUseCase.Execute();
            }
            else
            {
                // Without a launcher token, the stored session is bootstrapped. Refreshing and
                // offline resume are both wired into this use case.
                var bootstrapResult = await bootstrapSessionUseCase.ExecuteAsync();
                authenticated = bootstrapResult.IsSuccess && bootstrapResult.Value;
            }

            // Awaited so that user content is in place before the first screen is chosen and
            // shown.
            await _loadUserContentUseCase.EnsureLoadedAsync();

            // Subscribed before the first Show, so showing the outfit builder straight away
            // already triggers the draft restore.
            _router.ScreenChanged += OnFirstAuthenticatedScreen;

            // Example: a valid session without accepted agreements still goes to Login, with
            // AuthEntry set to true so the login screen knows the user is already authenticated.
            if (!authenticated || !_sessionStore.HasAcceptedAgreements)
            {
                ctx.AuthEntry.Set(authenticated);
                _router.Show(ScreenId.Login);
            }
            else if (!_sessionStore.HasAccess)
            {
                _router.Show(ScreenId.EnterKey);
            }
            else
            {
                _router.Show(ScreenId.OutfitListBuilder);
            }

            // Captured after routing, so the Changed handler compares against the state startup
            // ended in.
            _wasLoggedIn = _sessionStore.IsLoggedIn;
            _sessionStore.Changed += () =>
            {
                // True only on a logged-in to logged-out transition. Logging in, or any other
                // change, skips the sign-out branch.
                bool wasLoggedIn = _wasLoggedIn && !_sessionStore.IsLoggedIn;
                _wasLoggedIn = _sessionStore.IsLoggedIn;
                if (wasLoggedIn)
                {
                    // A revoked session wipes gear, effects and the saved draft. Any other
                    // sign-out flushes the pending autosave so recent edits are kept.
                    if (_sessionStore.SignOutReason == SignOutReason.Revoked)
                        ClearAuthenticatedState();
                    else
                        _draftAutosave.FlushPending();
                    _router.Show(ScreenId.Login);
                }
                // Runs on every session change and is not awaited, so Changed handlers return
                // before content has loaded.
                _loadUserContentUseCase.EnsureLoadedAsync();
                WarmAccountSecrets();
            };
            WarmAccountSecrets();

            // Not awaited, so the update check runs in the background after the first screen is
            // shown.
            checkForUpdateUseCase.ExecuteAsync();
        }

        /// <summary>
        /// Returns null for an unset asset and logs the field name. The null still goes into
        /// AgreementTexts, so the screen receives a missing entry instead of an exception.
        /// </summary>
        private static string ReadAgreementText(TextAsset asset, string field, UnityLogger logger)
        {
            if (asset == null)
            {
                logger.LogError("[Legal] " + field + " isn't set on GameBootstrapper, so its agreement can't be accepted.");
                return null;
            }
            return asset.text;
        }

        /// <summary>
        /// Example: the arguments ["app", "--token", "abc"] return "abc". The loop stops one short
        /// of the end, so a trailing "--token" with no value returns null. If the flag appears more
        /// than once, the first occurrence wins.
        /// </summary>
        private static string GetLauncherToken()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--token") return args[i + 1];
            }
            return null;
        }

        /// <summary>
        /// Screens below AppScreensBegin, such as the login flow, are ignored. The first screen at
        /// or above the marker unsubscribes the handler, so the restore runs only once per app run.
        /// </summary>
        private void OnFirstAuthenticatedScreen(ScreenId screenId)
        {
            if (screenId < ScreenId.AppScreensBegin) return;
            _router.ScreenChanged -= OnFirstAuthenticatedScreen;
            // The task is discarded because a router event handler cannot await it.
            _ = RestoreCurrentDraftAsync();
        }

        /// <summary>
        /// The finally block resumes the autosave even when the restore throws, so autosaving is
        /// not left suspended. The exception still ends the discarded task.
        /// </summary>
        private async System.Threading.Tasks.Task RestoreCurrentDraftAsync()
        {
            try
            {
                await _restoreDraftUseCase.ExecuteAsync();
            }
            finally
            {
                ResumeDraftAutosave();
            }
        }

        private void ResumeDraftAutosave()
        {
            _draftAutosave.Resume();
        }

        /// <summary>
        /// The order matters. Gear is cleared and effects are reset first, so the draft saved last
        /// holds the emptied scene and overwrites the revoked account's stored draft.
        /// </summary>
        private void ClearAuthenticatedState()
        {
            _startNewCharacterUseCase.Execute();
            _resetPostEffectsUseCase.Execute();
            _saveDraftUseCase.Execute();
        }

        /// <summary>
        /// Skipped when logged out or offline. Otherwise it starts loading the secrets for the
        /// subject read from the current access token, without awaiting the result.
        /// </summary>
        private void WarmAccountSecrets()
        {
            if (!_sessionStore.IsLoggedIn || _sessionStore.IsOffline)
                return;
            _accountSecrets.GetAsync(_jwtClaimsReader.ReadSubject(_sessionTokenStore.AccessToken));
        }
    }
}
