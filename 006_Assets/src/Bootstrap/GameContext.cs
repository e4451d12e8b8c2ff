using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Models;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.Core.Settings;
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.App.Bootstrap
{
    /// <summary>
    /// Bag of the built services + contract screen templates, handed to each per-screen
    /// <see cref="Screens"/> registration module. Init-only. It
    /// carries both UI and Core types, so it lives in App (the only assembly allowed both UI and Core
    /// types). The single cross-screen shared instances — the active AR session, the outfit
    /// library, the accordion open-state model, and the builder↔campaign handoff session —
    /// are carried here so the modules consume them instead of constructing their own
    /// duplicates. Kept free of I/O so it stays EditMode-safe.
    /// </summary>
    public sealed class GameContext
    {
        public ILogger? Logger { get; init; }
        public ScreenRouter? Router { get; init; }

        /// <summary>
        /// Contract screen templates, registered under the stable screen key so a
        /// view full-replaces on navigation and the shipped PlayMode harness can navigate by
        /// key. A dictionary (rather than the old positional array) so <see cref="Screens"/>
        /// registration modules pull only their own template off this context.
        /// </summary>
        public IReadOnlyDictionary<ScreenId, VisualTreeAsset>? Templates { get; init; }

        /// <summary>
        /// Builder-screen entry intent shared between the play screen (which opens the
        /// builder) and the builder presenter (which consumes it).
        /// </summary>
        public BuilderEntryIntent? BuilderEntry { get; init; }

        /// <summary>
        /// Play-screen entry intent (which start mode the screen opens in). Shared between
        /// the wiring call site and <see cref="PlayScreenModule"/>.
        /// </summary>
        public PlayEntryIntent? PlayEntry { get; init; }

        /// <summary>
        /// Per-screen back stack. Injected into every shell presenter so
        /// <c>hardwareBack</c> dismisses sub-page / overlay stages in this screen's own
        /// head of the stack before any cross-screen forward navigation.
        /// </summary>
        public BackNavigator? BackNavigator { get; init; }

        /// <summary>
        /// The cross-screen shared campaign-build accordion open-state model, handed to both
        /// the campaigns and builder presenters so the panel they each build opens in the state
        /// the browser left it in.
        /// </summary>
        public CampaignBuildSession? CampaignBuildSession { get; init; }

        /// <summary>
        /// The protected-save back-out guard (see <see cref="NavigationGuard"/>), wired by
        /// <c>AppComposition</c> with the same ⚠️, go-back-dialog, and leave/play-as-is behaviour
        /// for both the editor and the outfit-model showcase flow.
        /// </summary>
        public NavigationGuard? NavigationGuard { get; init; }

        /// <summary>
        /// Cross-screen entry intent (only two callers ever read it). The CreateAccount
        /// presenter writes the "stay on the new account" sentinel and the Login presenter
        /// consumes it after the stash-restore navigation; the offline preload sets
        /// <c>RefusalReason</c> and the Login presenter consumes it. Owned by these two
        /// presenters, not <see cref="AppComposition"/>.
        /// </summary>
        public AuthEntryIntent? AuthEntry { get; init; }

        /// <summary>
        /// Settings-screen entry intent (which of General / General + Use Tab Guide the
        /// Settings screen opens to). Shared between the entry-point call site and
        /// <see cref="SettingsScreenModule"/>, which hands it to the Settings presenter.
        /// </summary>
        public SettingsEntryIntent? SettingsEntry { get; init; }

        /// <summary>
        /// Password-reset email handoff between the Request Code and Reset Password screens
        /// — exercised only by <see cref="LoginScreenModule"/> and
        /// <see cref="ResetPasswordScreenModule"/>.
        /// </summary>
        public PasswordResetIntent? PasswordReset { get; init; }

        /// <summary>
        /// legal-text-key → HTML body loaded from the <c>Resources/Legal/*.html</c> stubs
        /// (Terms/Privacy/EULA/Game-Rules). Read by the Create-account presenter (the
        /// authoritative checkbox/modal) and forwarded to the Login presenter for the
        /// launch-time social gate.
        /// </summary>
        public IReadOnlyDictionary<string, string>? AgreementTexts { get; init; }

        /// <summary>
        /// The credits body (<c>Resources/Legal/Credits.html</c>), forwarded into the Settings
        /// presenter (the Tab Guide page's credits <c>WebBlockView</c>).
        /// </summary>
        public string? CreditsText { get; init; }

        /// <summary>
        /// Chrome context — null only for the no-chrome Login/logout frames. Carries the app
        /// version (header + auto-update "check status") and the chrome's <c>Logout</c>.
        /// </summary>
        public ScreenChromeContext? Chrome { get; init; }

        public SessionStore? SessionStore { get; init; }

        /// <summary>
        /// Persisted edit-mode preference (gates the builder's inline tool reveal; see
        /// <see cref="EditModeStore"/>).
        /// </summary>
        public EditModeStore? EditModeStore { get; init; }

        public InventoryStore? InventoryStore { get; init; }
        public UserContentStore? UserContentStore { get; init; }
        public EquipmentStore? EquipmentStore { get; init; }
        public PostEffectsStore? PostEffectsStore { get; init; }
        public OutfitStore? OutfitStore { get; init; }

        /// <summary>
        /// Per-account campaign-draft store; loaded at session establishment in
        /// <see cref="SessionService"/> (web: the bearer-authed GET).
        /// </summary>
        public CampaignStore? CampaignStore { get; init; }

        public IFileBrowser? FileBrowser { get; init; }
        public IFileDropSource? FileDropSource { get; init; }
        public IGearMounter? GearMounter { get; init; }

        /// <summary>
        /// Builder icon-thumbnail loader + capture: per-item PNGs on disk,
        /// generated once at upload / draft entry from one throwaway studio render. Drives
        /// the draft / outfit icons, the model icon, and the campaign hotbar thumbnail.
        /// <see cref="ImageLoader"/> is also consumed by the PlayMode slots + model-preview
        /// screens.
        /// </summary>
        public IImageLoader? ImageLoader { get; init; }

        public IThumbnailCapture? ThumbnailCapture { get; init; }
        public IThumbnailStore? ThumbnailStore { get; init; }
        public ICameraPreferences? CameraPreferences { get; init; }
        public IPipelinePreferences? PipelinePreferences { get; init; }

        public LoginUseCase? LoginUseCase { get; init; }
        public ChangePasswordUseCase? ChangePasswordUseCase { get; init; }
        public RegisterUseCase? RegisterUseCase { get; init; }
        public RequestSignUpCodeUseCase? RequestSignUpCodeUseCase { get; init; }
        public RedeemProductKeyUseCase? RedeemProductKeyUseCase { get; init; }
        public RequestPasswordResetUseCase? RequestPasswordResetUseCase { get; init; }
        public ResetPasswordUseCase? ResetPasswordUseCase { get; init; }
        public RefreshSessionUseCase? RefreshSessionUseCase { get; init; }
        public LogoutUseCase? LogoutUseCase { get; init; }
        public SetEditModeUseCase? SetEditModeUseCase { get; init; }
        public AcceptAgreementUseCase? AcceptAgreementUseCase { get; init; }
        public CheckBiometricAgeUseCase? CheckBiometricAgeUseCase { get; init; }
        public LoadInventoryUseCase? LoadInventoryUseCase { get; init; }
        public SetItemFlagsUseCase? SetItemFlagsUseCase { get; init; }
        public AppendItemNoteUseCase? AppendItemNoteUseCase { get; init; }
        public LoadItemWorkflowTagsUseCase? LoadItemWorkflowTagsUseCase { get; init; }
        public SetItemWorkflowFlagsUseCase? SetItemWorkflowFlagsUseCase { get; init; }
        public SaveItemTransformUseCase? SaveItemTransformUseCase { get; init; }
        public SetColorableNamesUseCase? SetColorableNamesUseCase { get; init; }
        public SaveItemDetailsUseCase? SaveItemDetailsUseCase { get; init; }
        public EquipItemUseCase? EquipItemUseCase { get; init; }
        public EquipUploadedItemUseCase? EquipUploadedItemUseCase { get; init; }

        /// <summary>
        /// Removes a user's uploaded item (on disk), from the in-builder Upload tab.
        /// </summary>
        public DeleteUploadedItemUseCase? DeleteUploadedItemUseCase { get; init; }
        public UnequipItemUseCase? UnequipItemUseCase { get; init; }
        public SceneGearUseCase? SceneGearUseCase { get; init; }
        public SetSubslotTransformUseCase? SetSubslotTransformUseCase { get; init; }
        public SetSubslotColorUseCase? SetSubslotColorUseCase { get; init; }
        public SetSubslotHairOccluderUseCase? SetSubslotHairOccluderUseCase { get; init; }
        public UploadGearItemUseCase? UploadGearItemUseCase { get; init; }
        public ModelUploadStore? ModelUploadStore { get; init; }
        public ModelUploadUseCase? ModelUploadUseCase { get; init; }
        public ArSessionStore? ArSessionStore { get; init; }
        public StartArSessionUseCase? StartArSessionUseCase { get; init; }
        public StopArSessionUseCase? StopArSessionUseCase { get; init; }
        public SelectCameraUseCase? SelectCameraUseCase { get; init; }
        public SelectInferencePipelineUseCase? SelectInferencePipelineUseCase { get; init; }
        public SetArTuningUseCase? SetArTuningUseCase { get; init; }

        /// <summary>
        /// Grounded-SAM2 body-segmentation enable + refresh-cadence use case, used by the
        /// Settings screen.
        /// </summary>
        public SelectBodySegmentationUseCase? SelectBodySegmentationUseCase { get; init; }

        /// <summary>
        /// Experimental-features flag use case. Shared by the builder presenter and the
        /// Settings presenter.
        /// </summary>
        public SetExperimentalFeaturesUseCase? SetExperimentalFeaturesUseCase { get; init; }
        public SetColorAdjustmentsUseCase? SetColorAdjustmentsUseCase { get; init; }
        public SetBloomUseCase? SetBloomUseCase { get; init; }
        public SetDistortionUseCase? SetDistortionUseCase { get; init; }
        public SetVignetteUseCase? SetVignetteUseCase { get; init; }
        public ResetPostEffectsUseCase? ResetPostEffectsUseCase { get; init; }
        public ApplyPostEffectsUseCase? ApplyPostEffectsUseCase { get; init; }
        public SaveSceneUseCase? SaveSceneUseCase { get; init; }

        /// <summary>
        /// Composes an in-memory <c>SceneSnapshot</c> — the Save Scene flow persists
        /// <c>BuildDocument()</c> via <see cref="SaveSceneUseCase"/>.
        /// </summary>
        public SceneSnapshotBuilder? SceneSnapshotBuilder { get; init; }

        /// <summary>
        /// Persisted in-browser editing draft (see DraftStore.cs); stores the bundle
        /// <c>Guid</c> and gates the builder's revert reveal.
        /// </summary>
        public DraftStore? DraftStore { get; init; }
        public SetDraftNameUseCase? SetDraftNameUseCase { get; init; }
        public SelectDraftSceneUseCase? SelectDraftSceneUseCase { get; init; }
        public StartNewCharacterUseCase? StartNewCharacterUseCase { get; init; }

        /// <summary>Persisted builder last-seen routing state (aspect + per-aspect slot).</summary>
        public BuilderSelectionStore? BuilderSelectionStore { get; init; }

        /// <summary>
        /// Records builder last-seen routing state (ported forward from
        /// <c>PlayModeEntrypoint.RecordBuilderSelection</c>).
        /// </summary>
        public RecordBuilderSelectionUseCase? RecordBuilderSelectionUseCase { get; init; }

        /// <summary>
        /// Builder-page autosave over the persisted draft (consulted by
        /// <see cref="NavigationGuard"/>); restored at session establishment.
        /// </summary>
        public DraftAutosave? DraftAutosave { get; init; }

        /// <summary>
        /// Outfit library (kept apart from the draft): loads on mode entry and drives
        /// the Outfit tab list. No draft branch.
        /// </summary>
        public LoadOutfitsUseCase? LoadOutfitsUseCase { get; init; }

        /// <summary>
        /// Loads a library entry into the working scene: the outfit
        /// tab's Load button and the library chip menu's Create.
        /// </summary>
        public LoadOutfitUseCase? LoadOutfitUseCase { get; init; }
        public DeleteOutfitUseCase? DeleteOutfitUseCase { get; init; }
        public RenameOutfitUseCase? RenameOutfitUseCase { get; init; }
        public ExportOutfitUseCase? ExportOutfitUseCase { get; init; }
        public ImportOutfitArchiveUseCase? ImportOutfitArchiveUseCase { get; init; }
        public ImportOutfitFileUseCase? ImportOutfitFileUseCase { get; init; }

        /// <summary>
        /// The five play-mode outfit hotkeys, the assign use case wired to it, and the in-play
        /// hotbar-row switch.
        /// </summary>
        public HotkeyStore? HotkeyStore { get; init; }

        public AssignHotkeyUseCase? AssignHotkeyUseCase { get; init; }
        public SelectHotbarUseCase? SelectHotbarUseCase { get; init; }

        /// <summary>
        /// The campaign-edit model (view switching + collapse/expand + remembered targets);
        /// both the campaigns presenter and the builder presenter read/write it so panels
        /// round-trip across the Save / Load / Create paths that bounce between screens.
        /// </summary>
        public CampaignEditUseCase? CampaignEditUseCase { get; init; }

        /// <summary>
        /// The cross-screen release-updater state — main-menu banner, update popup, tile label,
        /// the auto "check now" driver, and the in-session install flow. The Settings presenter
        /// and <see cref="AppComposition"/> read it.
        /// </summary>
        public UpdateStore? UpdateStore { get; init; }

        public CheckForUpdateUseCase? CheckForUpdateUseCase { get; init; }
        public InstallUpdateUseCase? InstallUpdateUseCase { get; init; }

        /// <summary>
        /// App UI language — seeded by <see cref="SessionService"/> at session establishment
        /// (stored else OS) and consulted by every screen presenter to (re)apply the chrome
        /// tile strings. Null only in no-chrome test fixtures.
        /// </summary>
        public LanguageStore LanguageStore { get; init; }

        /// <summary>
        /// Builds the Settings <c>LanguagePicker</c> model and receives its changes (live
        /// flip + persist + revert-on-failure). <see cref="LanguageStore"/> is null only in
        /// no-chrome fixtures.
        /// </summary>
        public SetLanguageUseCase? SetLanguageUseCase { get; init; }
    }
}
