/*
 * Builds the app's whole object graph when the scene starts, then decides which screen to open
 * first. Start creates the shared services and adapters, the stores and the use cases over them.
 * It looks up the scene objects the AR and capture features need, logs a warning for each that is
 * absent and carries on without it. It fills one GameContext with all of this and hands it to
 * every screen module. It then signs in through a launcher token or the stored session and routes
 * to Login, EnterKey or CharacterBuilder. Handlers on the router, language store and session store
 * keep the AR session, inventory, draft and account secret in step afterwards, while Unity's
 * frame, pause and quit callbacks drive autosave and reconnection.
 */
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.AR;
using VelvoVo.ZenneLor.App.Bootstrap.Screens;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.Runtime.Adapters.AR;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Models;
using VelvoVo.ZenneLor.Core.Layout;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.Core.Settings;
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.Runtime.Adapters.Auth;
using VelvoVo.ZenneLor.Runtime.Adapters.Campaign;
using VelvoVo.ZenneLor.Runtime.Adapters.Clock;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using VelvoVo.ZenneLor.Runtime.Adapters.Files;
using VelvoVo.ZenneLor.Runtime.Adapters.Http;
using VelvoVo.ZenneLor.Runtime.Adapters.Inventory;
using VelvoVo.ZenneLor.Runtime.Adapters.Layout;
using VelvoVo.ZenneLor.Runtime.Adapters.Licensing;
using VelvoVo.ZenneLor.Runtime.Adapters.Localization;
using VelvoVo.ZenneLor.Runtime.Adapters.Logging;
using VelvoVo.ZenneLor.Runtime.Adapters.Media;
using VelvoVo.ZenneLor.Runtime.Adapters.Models;
using VelvoVo.ZenneLor.Runtime.Adapters.Outfits;
using VelvoVo.ZenneLor.Runtime.Adapters.PostEffects;
using VelvoVo.ZenneLor.Runtime.Adapters.Scenes;
using VelvoVo.ZenneLor.Runtime.Adapters.Security;
using VelvoVo.ZenneLor.Runtime.Adapters.Settings;
using VelvoVo.ZenneLor.Runtime.Adapters.Storage;
using VelvoVo.ZenneLor.Runtime.Adapters.Updates;
using VelvoVo.ZenneLor.Runtime.Capture;
using VelvoVo.ZenneLor.Runtime.Config;
using VelvoVo.ZenneLor.UI;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;

namespace VelvoVo.ZenneLor.App.Bootstrap
{
    /// <summary>
    /// The App module's composition root: constructs the concrete adapters,
    /// assembles each use case with them, registers the screens and routes
    /// to the first one once the session has been checked.
    /// </summary>
    public sealed class GameBootstrapper : MonoBehaviour
    {
        /// <summary>
        /// Supplies the base URL for the API client and is also handed whole to the update
        /// installer.
        /// </summary>
        [SerializeField] private AppConfig _appConfig;
        [SerializeField] private UIDocument _uiDocument;
        [SerializeField] private VisualTreeAsset _rootTemplate;
        /// <summary>
        /// Turned into a dictionary keyed by each entry's Id, so two entries sharing an Id make
        /// ToDictionary throw and stop Start after all services have been built.
        /// </summary>
        [SerializeField] private ScreenEntry[] _screens;
        /// <summary>
        /// Optional; when left unset, Start falls back to the first Volume found in the scene.
        /// </summary>
        [SerializeField] private Volume _globalVolume;
        /// <summary>
        /// Passed to the thumbnail capture; leaving it unset only logs a warning.
        /// </summary>
        [SerializeField] private Camera _resultCamera;
        /// <summary>
        /// Stored under LegalDocuments.Eula in the agreement texts; when unset, that entry holds
        /// null.
        /// </summary>
        [SerializeField] private TextAsset _eulaText;
        /// <summary>
        /// Stored under LegalDocuments.BiometricConsent in the agreement texts; when unset, that
        /// entry holds null.
        /// </summary>
        [SerializeField] private TextAsset _biometricNoticeText;
        /// <summary>
        /// Main credits text; without it ReadCreditsText returns null even when the notices are
        /// set.
        /// </summary>
        [SerializeField] private TextAsset _creditsText;
        /// <summary>
        /// Appended after the credits text; when unset, the credits are shown alone.
        /// </summary>
        [SerializeField] private TextAsset _mediaPipeNoticesText;

        /// <summary>
        /// Kept as a field so the Unity frame, pause and quit callbacks can reach it; Start also
        /// holds the same instance in a local for its closures.
        /// </summary>
        private DraftAutosave _draftAutosave;
        /// <summary>
        /// Ticked every frame and told by the API client when the server can't be reached.
        /// </summary>
        private SessionReconnector _sessionReconnector;
        /// <summary>
        /// Created only when an ArSessionController with a FaceController is in the scene, so it
        /// stays null otherwise and OnDestroy skips it.
        /// </summary>
        private FaceFollowDistortionDriver _faceFollowDistortion;

        /// <summary>
        /// Both fields are assigned in Start before its first await, so they are normally set by
        /// the first frame; the null-conditional calls cover the case where Start never reached
        /// them.
        /// </summary>
        private void Update()
        {
            // Unscaled time keeps the autosave and reconnect timers running even when
            // Time.timeScale is zero.
            _draftAutosave?.Tick(Time.unscaledDeltaTime);
            _sessionReconnector?.Tick(Time.unscaledDeltaTime);
        }

        private void OnApplicationQuit()
        {
            // Writes out any pending draft change before the app exits, since the autosave timer
            // won't get another tick.
            _draftAutosave?.FlushPending();
        }

        private void OnApplicationPause(bool paused)
        {
            // Only the move into pause flushes; resuming does nothing here.
            if (paused)
            {
                _draftAutosave?.FlushPending();
            }
        }

        private void OnDestroy()
        {
            // Only the distortion driver is disposed; every other object built in Start is left to
            // the garbage collector.
            _faceFollowDistortion?.Dispose();
        }

        /// <summary>
        /// async void lets Unity call it as an ordinary Start. Everything up to the launcher or
        /// session check runs synchronously in the first frame, so later callbacks and ticks
        /// already see the wired services.
        /// </summary>
        private async void Start()
        {
            var logger = new UnityLogger("ZenneLor");
            // Runs before any store or key store below is created.
            new ProductRenameMigration(logger).Run();
            var clock = new SystemClock();
            // The key store is shared by the token store, the install id, the account secrets and
            // the device binding.
            var keyStore = SecureKeyStoreFactory.Create(logger);
            var sessionTokenStore = new SessionTokenStore(keyStore, logger);
            // The install id is read once here and passed to the API client for every request.
            var installId = InstallIdentity.Resolve(keyStore, logger);
            var languageStore = new LanguageStore();
            // Declared null so the refresh lambda in the API client can capture the variable now.
            // The lambda reads it only when called, so it uses the instance assigned further down;
            // a refresh that counts as success only when the outcome is Refreshed.
            RefreshSessionUseCase refreshSessionUseCase = null;
            // The language is read each time a request is composed, so a later switch applies at once.
            var api = new SessionRefreshingApiClient(
                new UnityApiClient(_appConfig.BaseUrl, sessionTokenStore, installId,
                    () => languageStore.Language),
                sessionTokenStore,
                async () => await refreshSessionUseCase.ExecuteAsync() == SessionRefreshOutcome.Refreshed,
                () => _sessionReconnector.ReportUnreachable());
            // Every auth use case below goes through this one service, and with it through the
            // refreshing API client.
            var authService = new AuthService(api);
            var jwtClaimsReader = new JwtClaimsReader();
            var inventoryRepository = new UnityInventoryRepository(api);
            // The inventory cache, the local outfit repository and the user-content repository all
            // get the token store and claims reader, so they can see which account is signed in.
            var inventoryCache = new FileInventoryCache(sessionTokenStore, jwtClaimsReader, logger);
            var itemAdminRepository = new UnityItemAdminRepository(api);
            var assetBundleRepository = new UnityAssetBundleRepository(api);
            var remoteOutfitCatalog = new UnityOutfitRepository(api);
            var localOutfitRepository = new LocalOutfitRepository(sessionTokenStore, jwtClaimsReader, logger);
            // The same instance as localOutfitRepository. Use cases that only need the interface
            // take this variable, while the importers and the exporter take the concrete one.
            IOutfitRepository outfitRepository = localOutfitRepository;
            var starterOutfitSource = new StreamingAssetsStarterOutfitSource();
            // May be null; the warning below reports it, and the capture lambda then yields a null
            // texture.
            var gardaVoera = FindAnyObjectByType<GardaVoeraWin>();
            // The lambda reads targetTexture on every capture rather than once, and Unity's
            // object-to-bool check also treats a destroyed GardaVoeraWin as absent.
            var thumbnailCapture =
                new ArViewportThumbnailCapture(() => gardaVoera ? gardaVoera.targetTexture : null, _resultCamera);
            var imageLoader = new UnityImageLoader();
            // A missing SlotAnchors is passed on as null to the gear mounter and the model
            // previewer; only a warning marks it.
            var slotAnchors = FindAnyObjectByType<SlotAnchors>();
            var bundleDownloadRepository = new UnityBundleDownloadRepository(api);
            var bundleGrantRepository = new UnityBundleGrantRepository(api);
            var accountSecrets = new AccountSecretProvider(keyStore, authService, logger);
            // The device secret feeds both the bundle key provider and, as a fingerprint, the gear
            // mounter.
            var deviceSecret = DeviceBinding.Resolve(keyStore, logger);
            // Bundle keys are derived from the account secret, the signed-in subject read from the
            // token, and the device secret together.
            var bundleKeyProvider = new BundleKeyProvider(accountSecrets, sessionTokenStore,
                jwtClaimsReader, deviceSecret, logger);
            // One fetcher is shared by the encrypted bundle loader and the gear mounter.
            var fetcher = new PresignedBundleFetcher(bundleDownloadRepository, UnityHttpBytes.GetAsync, logger);
            var bundleLoader = new EncryptedBundleLoader(bundleGrantRepository, bundleKeyProvider, fetcher, logger);
            var arSessionController = FindAnyObjectByType<ArSessionController>();
            // Gets the AR face controller when there is one, otherwise null.
            var modelBuilder = new UnityModelBuilder(arSessionController != null ? arSessionController.FaceController : null);
            var gearMounter = new UnityGearMounter(slotAnchors, fetcher, bundleLoader,
                DeviceBinding.Fingerprint(deviceSecret), arSessionController, modelBuilder, logger);
            var modelTextures = new UnityModelTextures(logger);
            var modelPreviewer = new UnityModelPreviewer(slotAnchors, modelBuilder, modelTextures, logger);
            var fileBrowser = new StandaloneFileBrowserAdapter();
            var fileDropSource = new NativeFileDropSource(logger);
            var thumbnailStore = new UnityThumbnailStore();
            var userContentRepository = new UnityUserContentRepository(sessionTokenStore, jwtClaimsReader, logger);
            var layoutPreferences = new PlayerPrefsLayoutPreferences();
            var editModePreferences = new PlayerPrefsEditModePreferences();
            var scenePreferences = new PlayerPrefsScenePreferences();
            var campaignPreferences = new PlayerPrefsCampaignPreferences();
            var hotkeyPreferences = new PlayerPrefsHotkeyPreferences();
            var languagePreferences = new PlayerPrefsLanguagePreferences();
            var translationSource = new StreamingAssetsTranslationSource(logger);
            // Null when the command line carries no launcher token. That null selects the
            // stored-session path at sign-in and is also passed to UpdateStore as a flag.
            var launcherToken = LauncherArgs.FindToken(System.Environment.GetCommandLineArgs());
            var appReleaseRepository = new UnityAppReleaseRepository(api);
            var appUpdateInstaller = new UnityAppUpdateInstaller(_appConfig, logger);

            // These checks only log; startup continues, and each feature that depends on the
            // missing piece degrades as its message describes.
            if (slotAnchors == null)
            {
                logger.LogWarning("[Bootstrap] No SlotAnchors found in scene — equip will fail until one is added.");
            }
            if (gardaVoera == null)
            {
                logger.LogWarning("[Bootstrap] No GardaVoeraWin found in scene — scene thumbnails will be empty.");
            }
            if (_resultCamera == null)
            {
                logger.LogWarning(
                    "[Bootstrap] GameBootstrapper has no Result Camera — save thumbnails will show the whole view, post effects included.");
            }
            // Warns when one or more of the layers used for capture is not defined in the project
            // settings.
            if (!CaptureLayers.AllDefined)
            {
                logger.LogWarning(
                    "[Bootstrap] A capture layer is missing from Tags and Layers — save thumbnails will show more than the save holds.");
            }

            // The serialized Volume wins; otherwise any Volume in the scene is used, and with
            // neither the profile stays null.
            var globalVolume = _globalVolume != null ? _globalVolume : FindAnyObjectByType<Volume>();
            var volumeProfile = globalVolume != null ? globalVolume.sharedProfile : null;
            if (volumeProfile == null)
            {
                logger.LogWarning(
                    "[Bootstrap] No global Volume / VolumeProfile — post-effect sliders will be no-ops until one is wired in.");
            }
            // Built even with a null profile, so post-effect use cases always have a service to
            // call.
            var postEffectsService = new UnityPostEffectsService(volumeProfile, logger);

            // All stores start empty here. Each is shared by every use case and screen that
            // receives it, and together they form the app's runtime state.
            var sessionStore = new SessionStore();
            var arSessionStore = new ArSessionStore();
            var inventoryStore = new InventoryStore();
            var userContentStore = new UserContentStore();
            var equipmentStore = new EquipmentStore();
            var postEffectsStore = new PostEffectsStore();
            var outfitStore = new OutfitStore();
            var gearLoadStore = new GearLoadStore();
            var modelUploadStore = new ModelUploadStore();
            // The campaign store is the only store here given preferences at construction.
            var campaignStore = new CampaignStore(campaignPreferences);
            var layoutStore = new LayoutStore();
            var editModeStore = new EditModeStore();
            // The draft store is built over the equipment store, so it must come after it.
            var draftStore = new DraftStore(equipmentStore);
            var builderSelectionStore = new BuilderSelectionStore();
            var hotkeyStore = new HotkeyStore();
            // Records the running app version and whether the app was started with a launcher
            // token.
            var updateStore = new UpdateStore(Application.version, launcherToken != null);
            // The login, password, register, key and agreement use cases share the token store,
            // session store, claims reader and clock, so each writes the same session.
            var loginUseCase = new LoginUseCase(authService, sessionTokenStore, sessionStore, jwtClaimsReader, clock,
                logger);
            var changePasswordUseCase = new ChangePasswordUseCase(authService, sessionTokenStore, sessionStore,
                jwtClaimsReader, clock, logger);
            var resumeOfflineSessionUseCase =
                new ResumeOfflineSessionUseCase(sessionTokenStore, sessionStore, jwtClaimsReader, clock, logger);
            // Assigned here, after the API client that captures it, so requests that need a
            // refresh must not run before this line. Resume-offline is passed in as its fallback.
            refreshSessionUseCase = new RefreshSessionUseCase(authService, sessionTokenStore, sessionStore,
                jwtClaimsReader, clock, resumeOfflineSessionUseCase, logger);
            // Used only when there is no launcher token, to restore a session from the stored
            // token.
            var bootstrapSessionUseCase = new BootstrapSessionUseCase(sessionTokenStore, refreshSessionUseCase,
                resumeOfflineSessionUseCase, logger);
            var logoutUseCase = new LogoutUseCase(sessionTokenStore, sessionStore, logger);
            var validateLauncherTokenUseCase = new ValidateLauncherTokenUseCase(authService, sessionTokenStore,
                sessionStore, jwtClaimsReader, clock, logger);
            var registerUseCase = new RegisterUseCase(authService, sessionTokenStore, sessionStore, jwtClaimsReader,
                clock, Application.version, logger);
            var requestSignUpCodeUseCase = new RequestSignUpCodeUseCase(authService, Application.version, logger);
            var redeemProductKeyUseCase = new RedeemProductKeyUseCase(authService, sessionTokenStore, sessionStore, jwtClaimsReader,
                clock, logger);
            var requestPasswordResetUseCase = new RequestPasswordResetUseCase(authService, logger);
            var resetPasswordUseCase = new ResetPasswordUseCase(authService, logger);
            var loadInventoryUseCase =
                new LoadInventoryUseCase(inventoryRepository, inventoryCache, inventoryStore, sessionStore,
                    logger);
            // The reconnector gets the refresh and inventory-load use cases, so reconnecting can
            // reload the inventory.
            _sessionReconnector = new SessionReconnector(sessionStore, refreshSessionUseCase, loadInventoryUseCase,
                logger);
            var loadUserContentUseCase =
                new LoadUserContentUseCase(userContentRepository, userContentStore, sessionTokenStore,
                    jwtClaimsReader, logger);
            var setItemFlagsUseCase = new SetItemFlagsUseCase(itemAdminRepository, inventoryStore, sessionStore, logger);
            var appendItemNoteUseCase = new AppendItemNoteUseCase(itemAdminRepository, sessionStore, logger);
            var loadItemWorkflowTagsUseCase =
                new LoadItemWorkflowTagsUseCase(itemAdminRepository, sessionStore, logger);
            var setItemWorkflowFlagsUseCase =
                new SetItemWorkflowFlagsUseCase(itemAdminRepository, sessionStore, logger);
            var saveItemTransformUseCase = new SaveItemTransformUseCase(assetBundleRepository, sessionStore, logger);
            var setColorableNamesUseCase = new SetColorableNamesUseCase(assetBundleRepository, sessionStore, logger);
            var saveItemDetailsUseCase =
                new SaveItemDetailsUseCase(itemAdminRepository, inventoryStore, sessionStore, languageStore, logger);
            // The equip, unequip, subslot, upload and delete use cases all act on the same gear
            // mounter and equipment store, keeping what is mounted and what is recorded together.
            var equipItemUseCase = new EquipItemUseCase(gearMounter, equipmentStore, gearLoadStore, sessionStore,
                assetBundleRepository, logger);
            var unequipItemUseCase = new UnequipItemUseCase(gearMounter, equipmentStore, logger);
            var sceneGearUseCase = new SceneGearUseCase(equipmentStore, gearMounter);
            var setSubslotTransformUseCase = new SetSubslotTransformUseCase(gearMounter, equipmentStore);
            var setSubslotColorUseCase = new SetSubslotColorUseCase(gearMounter, equipmentStore);
            var setSubslotHairOccluderUseCase = new SetSubslotHairOccluderUseCase(gearMounter, equipmentStore);
            var uploadGearItemUseCase = new UploadGearItemUseCase(gearMounter, equipmentStore,
                gearLoadStore, userContentRepository, userContentStore, logger);
            // The disk folders, textures and previewer are used only by the model upload use case
            // among those built here.
            var diskModelFolders = new DiskModelFolders();
            var modelUploadUseCase = new ModelUploadUseCase(modelUploadStore, diskModelFolders, modelTextures, modelPreviewer,
                gearMounter, equipmentStore, gearLoadStore, userContentRepository, userContentStore, logger);
            var equipUploadedItemUseCase = new EquipUploadedItemUseCase(gearMounter, equipmentStore, gearLoadStore,
                logger);
            var deleteUploadedItemUseCase = new DeleteUploadedItemUseCase(userContentRepository, userContentStore,
                gearMounter, equipmentStore, logger);
            // Each post-effect use case pairs the shared store with the service, writing the value
            // and applying it to the volume profile.
            var setColorAdjustmentsUseCase = new SetColorAdjustmentsUseCase(postEffectsStore, postEffectsService);
            var setBloomUseCase = new SetBloomUseCase(postEffectsStore, postEffectsService);
            var setDistortionUseCase = new SetDistortionUseCase(postEffectsStore, postEffectsService);
            var setVignetteUseCase = new SetVignetteUseCase(postEffectsStore, postEffectsService);
            var resetPostEffectsUseCase = new ResetPostEffectsUseCase(postEffectsStore, postEffectsService);
            var applyPostEffectsUseCase = new ApplyPostEffectsUseCase(postEffectsStore, postEffectsService);
            // Builds snapshots from the equipment and post-effect stores; both the scene save and
            // the draft save use it, so both capture the same state.
            var sceneSnapshotBuilder = new SceneSnapshotBuilder(equipmentStore, postEffectsStore);
            var saveSceneUseCase = new SaveSceneUseCase(outfitRepository, sceneSnapshotBuilder, draftStore,
                scenePreferences, logger);
            var saveDraftUseCase = new SaveDraftUseCase(sceneSnapshotBuilder, draftStore, scenePreferences);
            var setDraftNameUseCase = new SetDraftNameUseCase(draftStore, saveDraftUseCase);
            var selectDraftSceneUseCase = new SelectDraftSceneUseCase(draftStore);
            var startNewCharacterUseCase = new StartNewCharacterUseCase(gearMounter, equipmentStore, draftStore);
            // The server-outfit importer and the starter-outfit adder are handed to
            // LoadOutfitsUseCase below, which is why they are built first.
            var importServerOutfitsUseCase = new ImportServerOutfitsUseCase(localOutfitRepository, remoteOutfitCatalog, imageLoader,
                sessionTokenStore, jwtClaimsReader, logger);
            var addStarterOutfitsUseCase = new AddStarterOutfitsUseCase(localOutfitRepository, starterOutfitSource,
                sessionTokenStore, jwtClaimsReader, logger);
            var loadOutfitsUseCase = new LoadOutfitsUseCase(outfitRepository, outfitStore, importServerOutfitsUseCase,
                addStarterOutfitsUseCase, logger);
            var deleteOutfitUseCase = new DeleteOutfitUseCase(outfitRepository, outfitStore, draftStore, logger);
            var renameOutfitUseCase = new RenameOutfitUseCase(outfitRepository, outfitStore, draftStore, logger);
            var exportOutfitUseCase = new ExportOutfitUseCase(localOutfitRepository, logger);
            // Loading an outfit may need the inventory and user content loaded, so their use cases
            // are passed in alongside the stores it fills.
            var loadOutfitUseCase = new LoadOutfitUseCase(gearMounter, equipmentStore, gearLoadStore, inventoryStore,
                userContentStore, loadInventoryUseCase, loadUserContentUseCase, postEffectsStore, postEffectsService,
                draftStore, builderSelectionStore, logger);
            var importOutfitArchiveUseCase = new ImportOutfitArchiveUseCase(localOutfitRepository, loadOutfitUseCase,
                selectDraftSceneUseCase, logger);
            var importOutfitFileUseCase = new ImportOutfitFileUseCase(localOutfitRepository, outfitRepository, outfitStore,
                loadOutfitsUseCase, logger);
            // Called only from RestoreStartingOutfit, on the first game screen.
            var restoreDraftUseCase =
                new RestoreDraftUseCase(scenePreferences, loadOutfitUseCase, draftStore, logger);
            var assignHotkeyUseCase = new AssignHotkeyUseCase(hotkeyStore, hotkeyPreferences);
            var loadHotkeysUseCase = new LoadHotkeysUseCase(hotkeyStore, hotkeyPreferences);
            var selectHotbarUseCase = new SelectHotbarUseCase(hotkeyStore, hotkeyPreferences);
            var recordBuilderSelectionUseCase = new RecordBuilderSelectionUseCase(builderSelectionStore);
            var campaignEditUseCase = new CampaignEditUseCase(campaignStore);
            // Resume is called only from ResumeAutosave, after the first game screen's draft
            // restore has finished.
            var draftAutosave = new DraftAutosave(equipmentStore, postEffectsStore, saveDraftUseCase);
            _draftAutosave = draftAutosave;
            var setPrimaryNavSizeUseCase = new SetPrimaryNavSizeUseCase(layoutStore, layoutPreferences);
            var loadLayoutPreferencesUseCase = new LoadLayoutPreferencesUseCase(layoutStore, layoutPreferences);
            var setEditModeUseCase = new SetEditModeUseCase(editModeStore, editModePreferences);
            var loadEditModePreferenceUseCase = new LoadEditModePreferenceUseCase(editModeStore, editModePreferences);
            var acceptAgreementUseCase = new AcceptAgreementUseCase(authService, sessionTokenStore, sessionStore,
                jwtClaimsReader, clock, Application.version, logger);
            // The biometric age check depends only on the clock.
            var checkBiometricAgeUseCase = new CheckBiometricAgeUseCase(clock);
            // Started once at the end of Start without being awaited.
            var checkForUpdateUseCase = new CheckForUpdateUseCase(appReleaseRepository, appUpdateInstaller,
                updateStore, AppPlatform.Current, logger);
            var installUpdateUseCase = new InstallUpdateUseCase(appUpdateInstaller, updateStore, logger);
            var loadLanguageUseCase = new LoadLanguageUseCase(languageStore, translationSource, languagePreferences, logger);
            var setLanguageUseCase = new SetLanguageUseCase(languageStore, translationSource, languagePreferences, logger);
            // The AR preferences are created even without an ArSessionController; the camera and
            // pipeline ones are also put into the context.
            var cameraPreferences = new CameraPreferences();
            var pipelinePreferences = new PipelinePreferences();
            var arTuningPreferences = new ArTuningPreferences();
            var bodySegmentationPreferences = new BodySegmentationPreferences();
            // Built whether or not an ArSessionController exists, and so it can receive null. Its
            // saved settings are applied only inside the AR block below.
            var setExperimentalFeaturesUseCase =
                new SetExperimentalFeaturesUseCase(arSessionController, new ExperimentalFeaturesPreferences(), logger);
            // These stay null when the scene has no ArSessionController and reach the context as
            // null.
            StartArSessionUseCase startArSessionUseCase = null;
            StopArSessionUseCase stopArSessionUseCase = null;
            SelectCameraUseCase selectCameraUseCase = null;
            SelectInferencePipelineUseCase selectInferencePipelineUseCase = null;
            SetArTuningUseCase setArTuningUseCase = null;
            SelectBodySegmentationUseCase selectBodySegmentationUseCase = null;

            // No ArSessionController in the scene is a wiring mistake, not a runtime
            // condition — run without the AR features rather than refusing to start.
            if (arSessionController != null)
            {
                // The controller gets its preferences before any AR use case is built on it.
                arSessionController.Initialize(cameraPreferences, pipelinePreferences, arTuningPreferences);
                // Every FaceBlendshapeController in the scene gets the same FaceController, even
                // when that is null; the null check comes after this loop.
                foreach (var face in FindObjectsByType<FaceBlendshapeController>(FindObjectsSortMode.None))
                {
                    face.Initialize(arSessionController.FaceController);
                }
                if (arSessionController.FaceController != null)
                {
                    _faceFollowDistortion = new FaceFollowDistortionDriver(
                        postEffectsStore, arSessionController.FaceController, postEffectsService);
                }
                else
                {
                    logger.LogWarning(
                        "[Bootstrap] ArSessionController has no FaceController — Distortion's Follow Face will do nothing.");
                }
                // Start and stop share the AR session store, whose status the screen-change
                // handler reads.
                startArSessionUseCase = new StartArSessionUseCase(arSessionController, arSessionStore, logger);
                stopArSessionUseCase = new StopArSessionUseCase(arSessionController, arSessionStore, logger);
                selectCameraUseCase = new SelectCameraUseCase(arSessionController, cameraPreferences,
                    arSessionStore, logger);
                selectInferencePipelineUseCase = new SelectInferencePipelineUseCase(arSessionController,
                    pipelinePreferences, arSessionStore, logger);
                setArTuningUseCase = new SetArTuningUseCase(arSessionController, arTuningPreferences, logger);
                selectBodySegmentationUseCase = new SelectBodySegmentationUseCase(arSessionController,
                    bodySegmentationPreferences, logger);
                // Saved body segmentation, tuning and experimental settings are applied now, in
                // that order, before any screen can start the session.
                selectBodySegmentationUseCase.ApplySaved();
                setArTuningUseCase.ApplySaved();
                setExperimentalFeaturesUseCase.ApplySaved();
            }
            // The navigation history is shared by the router and the back navigator.
            var navigationHistory = new NavigationHistory();
            var compositionRoot = new UiCompositionRoot(_uiDocument);
            var router = compositionRoot.Initialise(_rootTemplate, navigationHistory);
            var navigationGuard = new NavigationGuard();
            var builderEntryIntent = new BuilderEntryIntent();
            var playEntryIntent = new PlayEntryIntent();
            var campaignBuildSession = new CampaignBuildSession();
            var settingsEntryIntent = new SettingsEntryIntent();
            // The update notice is bound before any screen is registered or shown.
            compositionRoot.BindUpdateNotice(updateStore, languageStore, router, navigationGuard, settingsEntryIntent);
            var backNavigator = new BackNavigator(navigationHistory, router, builderEntryIntent, playEntryIntent, navigationGuard);
            // Holds the pieces of screen chrome that several screens share.
            var chrome = new ScreenChromeContext
            {
                Router = router,
                LayoutStore = layoutStore,
                SetPrimaryNavSize = setPrimaryNavSizeUseCase,
                BuilderSelectionStore = builderSelectionStore,
                SessionStore = sessionStore,
                GearLoadStore = gearLoadStore,
                NavigationGuard = navigationGuard,
                LanguageStore = languageStore
            };

            // Maps each screen id to its template for the screen modules.
            var templates = _screens.ToDictionary(entry => entry.Id, entry => entry.Template);

            // A value here is null when its TextAsset field was not set.
            var agreementTexts = new System.Collections.Generic.Dictionary<string, string>
            {
                [LegalDocuments.Eula] = ReadAgreementText(_eulaText, nameof(_eulaText), logger),
                [LegalDocuments.BiometricConsent] =
                    ReadAgreementText(_biometricNoticeText, nameof(_biometricNoticeText), logger),
            };

            // Null, credits alone, or credits plus notices, depending on which fields are set.
            var creditsText = ReadCreditsText(logger);
            var authEntryIntent = new AuthEntryIntent();
            var passwordResetIntent = new PasswordResetIntent();
            // The one context passed to every screen module; all of them see the same stores and
            // use case instances.
            var ctx = new GameContext
            {
                Logger = logger,
                Router = router,
                Templates = templates,
                AgreementTexts = agreementTexts,
                CreditsText = creditsText,
                BuilderEntry = builderEntryIntent,
                PlayEntry = playEntryIntent,
                BackNavigator = backNavigator,
                CampaignBuildSession = campaignBuildSession,
                NavigationGuard = navigationGuard,
                AuthEntry = authEntryIntent,
                PasswordReset = passwordResetIntent,
                SettingsEntry = settingsEntryIntent,
                Chrome = chrome,
                SessionStore = sessionStore,
                EditModeStore = editModeStore,
                InventoryStore = inventoryStore,
                UserContentStore = userContentStore,
                EquipmentStore = equipmentStore,
                PostEffectsStore = postEffectsStore,
                OutfitStore = outfitStore,
                FileBrowser = fileBrowser,
                FileDropSource = fileDropSource,
                GearMounter = gearMounter,
                ImageLoader = imageLoader,
                CameraPreferences = cameraPreferences,
                PipelinePreferences = pipelinePreferences,
                LoginUseCase = loginUseCase,
                ChangePasswordUseCase = changePasswordUseCase,
                RegisterUseCase = registerUseCase,
                RequestSignUpCodeUseCase = requestSignUpCodeUseCase,
                RedeemProductKeyUseCase = redeemProductKeyUseCase,
                RequestPasswordResetUseCase = requestPasswordResetUseCase,
                ResetPasswordUseCase = resetPasswordUseCase,
                RefreshSessionUseCase = refreshSessionUseCase,
                LogoutUseCase = logoutUseCase,
                SetEditModeUseCase = setEditModeUseCase,
                LoadInventoryUseCase = loadInventoryUseCase,
                SetItemFlagsUseCase = setItemFlagsUseCase,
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
                SetSubslotHairOccluderUseCase = setSubslotHairOccluderUseCase,
                UploadGearItemUseCase = uploadGearItemUseCase,
                ModelUploadStore = modelUploadStore,
                ModelUploadUseCase = modelUploadUseCase,
                ArSessionStore = arSessionStore,
                StartArSessionUseCase = startArSessionUseCase,
                StopArSessionUseCase = stopArSessionUseCase,
                SelectCameraUseCase = selectCameraUseCase,
                SelectInferencePipelineUseCase = selectInferencePipelineUseCase,
                SetArTuningUseCase = setArTuningUseCase,
                SelectBodySegmentationUseCase = selectBodySegmentationUseCase,
                SetExperimentalFeaturesUseCase = setExperimentalFeaturesUseCase,
                SetColorAdjustmentsUseCase = setColorAdjustmentsUseCase,
                SetBloomUseCase = setBloomUseCase,
                SetDistortionUseCase = setDistortionUseCase,
                SetVignetteUseCase = setVignetteUseCase,
                ResetPostEffectsUseCase = resetPostEffectsUseCase,
                ApplyPostEffectsUseCase = applyPostEffectsUseCase,
                ThumbnailCapture = thumbnailCapture,
                ThumbnailStore = thumbnailStore,
                SaveSceneUseCase = saveSceneUseCase,
                SceneSnapshotBuilder = sceneSnapshotBuilder,
                DraftStore = draftStore,
                SetDraftNameUseCase = setDraftNameUseCase,
                SelectDraftSceneUseCase = selectDraftSceneUseCase,
                StartNewCharacterUseCase = startNewCharacterUseCase,
                SceneGearUseCase = sceneGearUseCase,
                DraftAutosave = draftAutosave,
                BuilderSelectionStore = builderSelectionStore,
                RecordBuilderSelectionUseCase = recordBuilderSelectionUseCase,
                LoadOutfitsUseCase = loadOutfitsUseCase,
                LoadOutfitUseCase = loadOutfitUseCase,
                DeleteOutfitUseCase = deleteOutfitUseCase,
                RenameOutfitUseCase = renameOutfitUseCase,
                ExportOutfitUseCase = exportOutfitUseCase,
                ImportOutfitArchiveUseCase = importOutfitArchiveUseCase,
                ImportOutfitFileUseCase = importOutfitFileUseCase,
                HotkeyStore = hotkeyStore,
                AssignHotkeyUseCase = assignHotkeyUseCase,
                SelectHotbarUseCase = selectHotbarUseCase,
                CampaignStore = campaignStore,
                CampaignEditUseCase = campaignEditUseCase,
                AcceptAgreementUseCase = acceptAgreementUseCase,
                CheckBiometricAgeUseCase = checkBiometricAgeUseCase,
                UpdateStore = updateStore,
                CheckForUpdateUseCase = checkForUpdateUseCase,
                InstallUpdateUseCase = installUpdateUseCase,
                LanguageStore = languageStore,
                SetLanguageUseCase = setLanguageUseCase
            };
            // Screens are registered after the context is complete and before any is shown.
            LoginScreenModule.Register(ctx);
            ChangePasswordScreenModule.Register(ctx);
            CreateAccountScreenModule.Register(ctx);
            EnterKeyScreenModule.Register(ctx);
            ResetPasswordScreenModule.Register(ctx);
            // The scene builder module is registered twice, once per screen id, with the person
            // aspect for characters and the location aspect for sets.
            SceneBuilderScreenModule.Register(ctx, ScreenId.CharacterBuilder, SlotAspect.Person);
            SceneBuilderScreenModule.Register(ctx, ScreenId.SetBuilder, SlotAspect.Location);
            PostEffectsBuilderScreenModule.Register(ctx);
            PlayScreenModule.Register(ctx);
            SettingsScreenModule.Register(ctx);
            CampaignScreenModule.Register(ctx);

            // The AR session runs only while a screen between the account screens and the end of the in-app ones is shown.
            if (startArSessionUseCase != null && stopArSessionUseCase != null)
            {
                router.ScreenChanged += screenId =>
                {
                    // With Running or Paused, a screen below PreARScreens or above PostARScreens
                    // stops the session; a screen equal to either marker leaves it as is.
                    if (arSessionStore.Status == ArSessionStatus.Running || arSessionStore.Status == ArSessionStatus.Paused)
                    {
                        if (screenId < ScreenId.PreARScreens || screenId > ScreenId.PostARScreens) stopArSessionUseCase.Execute();
                    }
                    else if (screenId > ScreenId.PreARScreens && screenId < ScreenId.PostARScreens)
                    {
                        startArSessionUseCase.Execute();
                    }
                };
            }

            // Loads the saved language before the inventory handler below takes its starting
            // value.
            loadLanguageUseCase.Execute();

            // Item names come in the current language, so switching it reloads the inventory.
            var inventoryLanguage = languageStore.Language;
            languageStore.Changed += () =>
            {
                // Skips Changed events where the language stays the same, so the inventory is
                // reloaded only on a real switch.
                if (languageStore.Language == inventoryLanguage) return;
                inventoryLanguage = languageStore.Language;
                // Reloads only for a signed-in session, and the load is started without being
                // awaited.
                if (sessionStore.IsLoggedIn) loadInventoryUseCase.ExecuteAsync();
            };

            // Layout, edit mode and hotkey preferences are loaded before the first screen is
            // shown.
            loadLayoutPreferencesUseCase.Execute();
            loadEditModePreferenceUseCase.Execute();
            loadHotkeysUseCase.Execute();

            // Brings the post effects to their reset state before a draft or outfit can set them.
            resetPostEffectsUseCase.Execute();

            bool authenticated;
            if (launcherToken != null)
            {
                // Read before the exchange, to tell whether the launcher signed in a different account.
                var storedAccount = sessionTokenStore.HasToken
                    ? jwtClaimsReader.ReadSubject(sessionTokenStore.AccessToken)
                    : null;
                var launcherResult = await validateLauncherTokenUseCase.ExecuteAsync(launcherToken);
                // True only when the exchange succeeded and reported acceptance.
                authenticated = launcherResult.IsSuccess && launcherResult.Value;
                // An unreachable server is handled apart from a refusal, because a stored session
                // may still be usable offline.
                if (!launcherResult.IsSuccess && ServerFailure.IsUnreachable(launcherResult.StatusCode))
                {
                    // Server unreachable: a stored session for the same account carries on offline.
                    if (validateLauncherTokenUseCase.IsStoredSessionFor(launcherToken))
                    {
                        // The offline resume decides the result, so a failed resume leaves the
                        // player signed out.
                        authenticated = resumeOfflineSessionUseCase.Execute();
                    }
                    else
                    {
                        // Stores the refusal for the auth screens to use.
                        authEntryIntent.SetLauncherRefusal(ValidateLauncherTokenUseCase.UnreachableMessage);
                    }
                }
                else if (!launcherResult.IsSuccess)
                {
                    // A reached server that refused passes its own message on.
                    authEntryIntent.SetLauncherRefusal(launcherResult.ServerMessage);
                }
                // A changed subject starts a fresh character; a missing stored token, read as
                // null, also differs from the new subject. After an offline resume the token is
                // the stored one, so the subject matches and nothing is reset.
                if (authenticated && storedAccount != jwtClaimsReader.ReadSubject(sessionTokenStore.AccessToken))
                {
                    StartNewCharacter();
                }
            }
            else
            {
                // Without a launcher token, the stored session is refreshed or resumed by the
                // bootstrap use case.
                var bootstrapResult = await bootstrapSessionUseCase.ExecuteAsync();
                authenticated = bootstrapResult.IsSuccess && bootstrapResult.Value;
            }

            // Awaited whether or not sign-in succeeded, before the first screen is chosen.
            await loadUserContentUseCase.EnsureLoadedAsync();

            // The saved draft is restored the first time a game screen opens.
            router.ScreenChanged += RestoreOnGameScreen;

            if (!authenticated || !sessionStore.HasAcceptedAgreements)
            {
                // Not logged in, or the EULA or biometric notice hasn't been accepted
                // against this session — back to the login side to take care of it.
                authEntryIntent.Set(authenticated);
                router.Show(ScreenId.Login, animate: true);
            }
            else if (!sessionStore.HasAccess)
            {
                // Logged in and agreements in order, but without access yet.
                router.Show(ScreenId.EnterKey, animate: true);
            }
            else
            {
                // Reached only when signed in, with agreements accepted and access granted.
                router.Show(ScreenId.CharacterBuilder, animate: true);
            }

            // Tracks the last signed-in state, so that only a change from signed in to signed out
            // counts as a logout.
            var wasLoggedIn = sessionStore.IsLoggedIn;
            sessionStore.Changed += () =>
            {
                // For example, true then false is a logout; false then true, or false then false,
                // is not.
                var justLoggedOut = wasLoggedIn && !sessionStore.IsLoggedIn;
                wasLoggedIn = sessionStore.IsLoggedIn;
                if (justLoggedOut)
                {
                    if (sessionStore.SignOutReason == SignOutReason.None)
                    {
                        // The player chose to sign out, so the next one starts with a fresh character.
                        StartNewCharacter();
                    }
                    else
                    {
                        // A dropped session keeps the character and saves it.
                        draftAutosave.FlushPending();
                    }
                    // Both logout paths end on the login screen.
                    router.Show(ScreenId.Login, animate: true);
                }
                // Runs on every session change, sign-in included, and is not awaited; the same
                // goes for the account secret fetch.
                loadUserContentUseCase.EnsureLoadedAsync();
                KeepAccountSecret();
            };
            // Covers a session that is already signed in, since no Changed event has fired for it
            // yet.
            KeepAccountSecret();

            // The update check is left running in the background; Start returns here.
            checkForUpdateUseCase.ExecuteAsync();

            // Fetches the account secret the encrypted bundles need; skipped when signed out or offline.
            void KeepAccountSecret()
            {
                // Offline sessions skip the fetch, as do signed-out ones.
                if (!sessionStore.IsLoggedIn || sessionStore.IsOffline) return;
                // The subject comes from the current access token and the call is not awaited.
                accountSecrets.GetAsync(jwtClaimsReader.ReadSubject(sessionTokenStore.AccessToken));
            }

            // Counts any screen at or above PreARScreens, whereas the AR start handler needs one
            // strictly above it.
            void RestoreOnGameScreen(ScreenId screenId)
            {
                if (screenId < ScreenId.PreARScreens) return;
                // Unsubscribes before restoring, so the restore runs only once even if screens
                // change while it is in progress.
                router.ScreenChanged -= RestoreOnGameScreen;
                // Started without being awaited, so the screen change does not wait for the
                // restore.
                RestoreStartingOutfit();
            }

            // finally resumes autosave even when the restore throws, so a failed restore does not
            // leave autosave paused.
            async Task RestoreStartingOutfit()
            {
                try
                {
                    await restoreDraftUseCase.ExecuteAsync();
                }
                finally
                {
                    ResumeAutosave();
                }
            }

            void ResumeAutosave()
            {
                draftAutosave.Resume();
            }

            // Clears the equipment, resets the post effects, then saves the draft, so the saved
            // draft holds the fresh state rather than the previous character.
            void StartNewCharacter()
            {
                startNewCharacterUseCase.Execute();
                resetPostEffectsUseCase.Execute();
                saveDraftUseCase.Execute();
            }
        }

        /// <summary>
        /// The asset's text, or null with an error naming the unset field.
        /// </summary>
        private static string ReadAgreementText(TextAsset asset, string field, UnityLogger logger)
        {
            // Unity's overloaded null check also treats a destroyed asset as unset.
            if (asset == null)
            {
                logger.LogError($"[Legal] {field} isn't set on GameBootstrapper, so its agreement can't be accepted.");
                return null;
            }
            return asset.text;
        }

        /// <summary>
        /// Combines the credits and the MediaPipe notices into the single text shown under Credits
        /// &amp; Licences.
        /// </summary>
        private string ReadCreditsText(UnityLogger logger)
        {
            if (_creditsText == null)
            {
                logger.LogError("[Legal] _creditsText isn't set on GameBootstrapper, so Credits & Licences is empty.");
                return null;
            }
            // A missing notices file still lets the credits show, with an error logged.
            if (_mediaPipeNoticesText == null)
            {
                logger.LogError(
                    "[Legal] _mediaPipeNoticesText isn't set on GameBootstrapper, so Credits & Licences leaves out MediaPipe's notices.");
                return _creditsText.text;
            }
            // Trailing whitespace is trimmed first, so exactly one blank line separates the two.
            // For example, "Credits\n\n" and "X" become "Credits\n\nX".
            return _creditsText.text.TrimEnd() + "\n\n" + _mediaPipeNoticesText.text;
        }
    }
}
