using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Core.Analytics;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Campaign;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.Legal;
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
    /// Composition-root object holding the application's dependencies, use-cases,
    /// stores, and shared UI navigation context. Consumed by screen-module
    /// registrations to compose the UI entry points.
    /// </summary>
    public sealed class GameContext
    {
        /// <summary>Application logger surfaced to every presenter.</summary>
        public ILogger Logger { get; init; }
        /// <summary>Screen navigator and lifecycle owner.</summary>
        public ScreenRouter Router { get; init; }
        /// <summary>Loaded UI Document templates keyed by screen identifier.</summary>
        public IReadOnlyDictionary<ScreenId, VisualTreeAsset> Templates { get; init; }
        /// <summary>Scene-builder entry intent consumed once per builder activation.</summary>
        public BuilderEntryIntent BuilderEntry { get; init; }
        /// <summary>Play-screen entry intent.</summary>
        public PlayEntryIntent PlayEntry { get; init; }
        /// <summary>Back-navigation handler.</summary>
        public BackNavigator BackNavigator { get; init; }
        /// <summary>Campaign-build session composing one campaign out of scenes.</summary>
        public CampaignBuildSession CampaignBuildSession { get; init; }
        /// <summary>Guards leaving a screen.</summary>
        public NavigationGuard NavigationGuard { get; init; }
        /// <summary>Login/create-account entry intent.</summary>
        public AuthEntryIntent AuthEntry { get; init; }
        /// <summary>Settings-screen entry intent.</summary>
        public SettingsEntryIntent SettingsEntry { get; init; }
        /// <summary>Password-reset entry intent.</summary>
        public PasswordResetIntent PasswordReset { get; init; }
        /// <summary>The legal documents, keyed by agreement kind.</summary>
        public IReadOnlyDictionary<string, string> AgreementTexts { get; init; }
        /// <summary>Top-bar wiring shared by every post-auth screen.</summary>
        public ScreenChromeContext Chrome { get; init; }
        /// <summary>In-memory authenticated-session slot.</summary>
        public SessionStore SessionStore { get; init; }
        /// <summary>In-memory Edit-mode unlock flag.</summary>
        public EditModeStore EditModeStore { get; init; }
        /// <summary>In-memory inventory list.</summary>
        public InventoryStore InventoryStore { get; init; }
        /// <summary>In-memory user-uploaded content.</summary>
        public UserContentStore UserContentStore { get; init; }
        /// <summary>In-memory currently-equipped set.</summary>
        public EquipmentStore EquipmentStore { get; init; }
        /// <summary>In-memory effective post-effect state.</summary>
        public PostEffectsStore PostEffectsStore { get; init; }
        /// <summary>In-memory saved-outfit list.</summary>
        public OutfitStore OutfitStore { get; init; }
        /// <summary>In-memory campaign list.</summary>
        public CampaignStore CampaignStore { get; init; }
        /// <summary>Platform-backed device file browser.</summary>
        public IFileBrowser FileBrowser { get; init; }
        /// <summary>Platform-backed drag-and-drop boundary, or null where none exists.</summary>
        public IFileDropSource FileDropSource { get; init; }
        /// <summary>Mounts gear onto the character model.</summary>
        public IGearMounter GearMounter { get; init; }
        /// <summary>Loads images.</summary>
        public IImageLoader ImageLoader { get; init; }
        /// <summary>Captures a scene thumbnail.</summary>
        public IThumbnailCapture ThumbnailCapture { get; init; }
        /// <summary>Persists scene thumbnails.</summary>
        public IThumbnailStore ThumbnailStore { get; init; }
        /// <summary>Camera-device selection boundary.</summary>
        public ICameraPreferences CameraPreferences { get; init; }
        /// <summary>Active inference-pipeline preference boundary.</summary>
        public IPipelinePreferences PipelinePreferences { get; init; }
        /// <summary>AR tuning preference boundary.</summary>
        public IArTuningPreferences ArTuningPreferences { get; init; }
        /// <summary>Login use case.</summary>
        public LoginUseCase LoginUseCase { get; init; }
        /// <summary>Change-password use case.</summary>
        public ChangePasswordUseCase ChangePasswordUseCase { get; init; }
        /// <summary>Create-account use case.</summary>
        public RegisterUseCase RegisterUseCase { get; init; }
        /// <summary>Product-key redemption use case.</summary>
        public RedeemProductKeyUseCase RedeemProductKeyUseCase { get; init; }
        /// <summary>Forgot-password request use case.</summary>
        public RequestPasswordResetUseCase RequestPasswordResetUseCase { get; init; }
        /// <summary>Reset-password use case.</summary>
        public ResetPasswordUseCase ResetPasswordUseCase { get; init; }
        /// <summary>Authenticated-session refresh use case.</summary>
        public RefreshSessionUseCase RefreshSessionUseCase { get; init; }
        /// <summary>Logout use case.</summary>
        public LogoutUseCase LogoutUseCase { get; init; }
        /// <summary>Edit-mode persistence use case.</summary>
        public SetEditModeUseCase SetEditModeUseCase { get; init; }
        /// <summary>Agreement-acceptance use case.</summary>
        public AcceptAgreementUseCase AcceptAgreementUseCase { get; init; }
        /// <summary>Biometric age-check use case.</summary>
        public CheckBiometricAgeUseCase CheckBiometricAgeUseCase { get; init; }
        /// <summary>Inventory-list retrieval use case.</summary>
        public LoadInventoryUseCase LoadInventoryUseCase { get; init; }
        /// <summary>Per-item flag mutation use case.</summary>
        public SetItemFlagsUseCase SetItemFlagsUseCase { get; init; }
        /// <summary>Note-entry append use case.</summary>
        public AppendItemNoteUseCase AppendItemNoteUseCase { get; init; }
        /// <summary>Workflow-tag read use case.</summary>
        public LoadItemWorkflowTagsUseCase LoadItemWorkflowTagsUseCase { get; init; }
        /// <summary>Workflow-flag mutation use case.</summary>
        public SetItemWorkflowFlagsUseCase SetItemWorkflowFlagsUseCase { get; init; }
        /// <summary>Item transform-save use case.</summary>
        public SaveItemTransformUseCase SaveItemTransformUseCase { get; init; }
        /// <summary>Material color-name mutation use case.</summary>
        public SetColorableNamesUseCase SetColorableNamesUseCase { get; init; }
        /// <summary>Item-details save use case.</summary>
        public SaveItemDetailsUseCase SaveItemDetailsUseCase { get; init; }
        /// <summary>Gear-equip use case.</summary>
        public EquipItemUseCase EquipItemUseCase { get; init; }
        /// <summary>Uploaded-item equip use case.</summary>
        public EquipUploadedItemUseCase EquipUploadedItemUseCase { get; init; }
        /// <summary>Delete-uploaded-item use case.</summary>
        public DeleteUploadedItemUseCase DeleteUploadedItemUseCase { get; init; }
        /// <summary>Subslot-clear use case.</summary>
        public UnequipItemUseCase UnequipItemUseCase { get; init; }
        /// <summary>Per-scene gear read use case.</summary>
        public SceneGearUseCase SceneGearUseCase { get; init; }
        /// <summary>Per-subslot transform use case.</summary>
        public SetSubslotTransformUseCase SetSubslotTransformUseCase { get; init; }
        /// <summary>Per-subslot color use case.</summary>
        public SetSubslotColorUseCase SetSubslotColorUseCase { get; init; }
        /// <summary>Gear-item file upload use case.</summary>
        public UploadGearItemUseCase UploadGearItemUseCase { get; init; }
        /// <summary>In-memory AR session store.</summary>
        public ArSessionStore ArSessionStore { get; init; }
        /// <summary>AR session start use case.</summary>
        public StartArSessionUseCase StartArSessionUseCase { get; init; }
        /// <summary>AR session stop use case.</summary>
        public StopArSessionUseCase StopArSessionUseCase { get; init; }
        /// <summary>Camera selection persistence use case.</summary>
        public SelectCameraUseCase SelectCameraUseCase { get; init; }
        /// <summary>Pipeline selection persistence use case.</summary>
        public SelectInferencePipelineUseCase SelectInferencePipelineUseCase { get; init; }
        /// <summary>Tuning-preference persistence use case.</summary>
        public SetArTuningUseCase SetArTuningUseCase { get; init; }
        /// <summary>Color-adjustment mutation use case.</summary>
        public SetColorAdjustmentsUseCase SetColorAdjustmentsUseCase { get; init; }
        /// <summary>Bloom mutation use case.</summary>
        public SetBloomUseCase SetBloomUseCase { get; init; }
        /// <summary>Lens-distortion mutation use case.</summary>
        public SetDistortionUseCase SetDistortionUseCase { get; init; }
        /// <summary>Vignette mutation use case.</summary>
        public SetVignetteUseCase SetVignetteUseCase { get; init; }
        /// <summary>Post-effect reset use case.</summary>
        public ResetPostEffectsUseCase ResetPostEffectsUseCase { get; init; }
        /// <summary>Post-effect application use case.</summary>
        public ApplyPostEffectsUseCase ApplyPostEffectsUseCase { get; init; }
        /// <summary>Saves an in-progress scene.</summary>
        public SaveSceneUseCase SaveSceneUseCase { get; init; }
        /// <summary>Gathers one in-progress scene.</summary>
        public SceneSnapshotBuilder SceneSnapshotBuilder { get; init; }
        /// <summary>In-memory draft state.</summary>
        public DraftStore DraftStore { get; init; }
        /// <summary>Draft-name mutation use case.</summary>
        public SetDraftNameUseCase SetDraftNameUseCase { get; init; }
        /// <summary>Scene-reopen use case.</summary>
        public SelectDraftSceneUseCase SelectDraftSceneUseCase { get; init; }
        /// <summary>New-character start use case.</summary>
        public StartNewCharacterUseCase StartNewCharacterUseCase { get; init; }
        /// <summary>Builder selection store.</summary>
        public BuilderSelectionStore BuilderSelectionStore { get; init; }
        /// <summary>Builder selection writer.</summary>
        public RecordBuilderSelectionUseCase RecordBuilderSelectionUseCase { get; init; }
        /// <summary>Draft-autosave mechanism.</summary>
        public DraftAutosave DraftAutosave { get; init; }
        /// <summary>Account-outfit list retrieval use case.</summary>
        public LoadOutfitsUseCase LoadOutfitsUseCase { get; init; }
        /// <summary>Outfit retrieval use case.</summary>
        public LoadOutfitUseCase LoadOutfitUseCase { get; init; }
        /// <summary>Outfit deletion use case.</summary>
        public DeleteOutfitUseCase DeleteOutfitUseCase { get; init; }
        /// <summary>Outfit rename use case.</summary>
        public RenameOutfitUseCase RenameOutfitUseCase { get; init; }
        /// <summary>Outfit export use case.</summary>
        public ExportOutfitUseCase ExportOutfitUseCase { get; init; }
        /// <summary>Outfit import-archive use case.</summary>
        public ImportOutfitArchiveUseCase ImportOutfitArchiveUseCase { get; init; }
        /// <summary>Import-file use case.</summary>
        public ImportOutfitFileUseCase ImportOutfitFileUseCase { get; init; }
        /// <summary>In-memory outfit-hotkey map and hotbar cursor.</summary>
        public HotkeyStore HotkeyStore { get; init; }
        /// <summary>Hotkey reassignment use case.</summary>
        public AssignHotkeyUseCase AssignHotkeyUseCase { get; init; }
        /// <summary>Hotbar cursor mutation use case.</summary>
        public SelectHotbarUseCase SelectHotbarUseCase { get; init; }
        /// <summary>Campaign edit use case.</summary>
        public CampaignEditUseCase CampaignEditUseCase { get; init; }
        /// <summary>Update state.</summary>
        public UpdateStore UpdateStore { get; init; }
        /// <summary>Update check use case.</summary>
        public CheckForUpdateUseCase CheckForUpdateUseCase { get; init; }
        /// <summary>Update installer use case.</summary>
        public InstallUpdateUseCase InstallUpdateUseCase { get; init; }
    }
}
