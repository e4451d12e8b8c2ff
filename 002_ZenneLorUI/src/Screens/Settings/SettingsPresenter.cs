/*
 * Drives a settings screen by keeping a "pending" copy of each editable setting that the view
 * edits and a "saved" copy that marks what was last committed. Camera and smoothing changes are
 * previewed live through their use cases. Save writes only the values that differ and then routes
 * to the character builder. Detaching from the panel rolls any unsaved preview back to the saved
 * value. The account and About panes are rendered separately from the main state and re-rendered
 * when SessionStore or UpdateStore raises Changed. Password changes run asynchronously and report
 * progress and outcome through further renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Localization;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Settings;
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Settings
{
    /// <summary>
    /// The constructor wires every view event and store subscription and does the first render.
    /// After that, all state changes come from view events or store Changed events.
    /// </summary>
    public sealed class SettingsPresenter
    {
        private readonly SettingsView _view;
        private readonly LanguageStore _languageStore;
        private readonly SetLanguageUseCase _setLanguageUseCase;
        private readonly ChangePasswordUseCase _changePasswordUseCase;
        private readonly LogoutUseCase _logoutUseCase;
        private readonly ScreenRouter _router;
        private readonly ILogger _logger;
        private readonly SelectCameraUseCase _selectCameraUseCase;
        private readonly ICameraPreferences _cameraPreferences;
        private readonly SessionStore _sessionStore;
        private readonly EditModeStore _editModeStore;
        private readonly SetEditModeUseCase _setEditModeUseCase;
        private readonly SetArTuningUseCase _setArTuningUseCase;
        private readonly SelectBodySegmentationUseCase _selectBodySegmentationUseCase;
        private readonly SetExperimentalFeaturesUseCase _setExperimentalFeaturesUseCase;
        private readonly UpdateStore _updateStore;
        private readonly CheckForUpdateUseCase _checkForUpdateUseCase;
        private readonly InstallUpdateUseCase _installUpdateUseCase;
        private readonly string _creditsText;

        /// <summary>
        /// Holds a language code, not a display name. The view deals in names, and
        /// OnLanguageChanged maps a name back to its code through LanguageStore.Languages.
        /// </summary>
        private string _pendingLanguage = "en";
        private List<string> _cameraChoices = new List<string>();
        /// <summary>
        /// Each saved/pending pair works the same way. Saved is the value at screen open or at the
        /// last Save, and pending is what the view shows. Their difference decides what Save writes
        /// and what OnDetached reverts.
        /// </summary>
        private string _savedCamera = string.Empty;
        private string _pendingCamera = string.Empty;
        private int _savedSmoothingStep = SetArTuningUseCase.DefaultSmoothingStep;
        private int _pendingSmoothingStep = SetArTuningUseCase.DefaultSmoothingStep;
        private int _savedSegmentationLevel = SelectBodySegmentationUseCase.DefaultLevel;
        private int _pendingSegmentationLevel = SelectBodySegmentationUseCase.DefaultLevel;
        /// <summary>
        /// Has one entry per ExperimentalFeature value once LoadAndRender or
        /// OnRestoreDefaultsClicked has run. This same instance is handed to the view state, so
        /// toggles mutate what the last state referenced.
        /// </summary>
        private Dictionary<ExperimentalFeature, bool> _pendingExperimentalFeatures = new();

        public SettingsPresenter(
            SettingsView view,
            LanguageStore languageStore,
            SetLanguageUseCase setLanguageUseCase,
            ChangePasswordUseCase changePasswordUseCase,
            LogoutUseCase logoutUseCase,
            ScreenRouter router,
            ILogger logger,
            SelectCameraUseCase selectCameraUseCase,
            ICameraPreferences cameraPreferences,
            SessionStore sessionStore,
            EditModeStore editModeStore,
            SetEditModeUseCase setEditModeUseCase,
            SetArTuningUseCase setArTuningUseCase,
            SelectBodySegmentationUseCase selectBodySegmentationUseCase,
            SetExperimentalFeaturesUseCase setExperimentalFeaturesUseCase,
            UpdateStore updateStore,
            CheckForUpdateUseCase checkForUpdateUseCase,
            InstallUpdateUseCase installUpdateUseCase,
            SettingsEntryIntent settingsEntry,
            string creditsText)
        {
            _view = view;
            _languageStore = languageStore;
            _setLanguageUseCase = setLanguageUseCase;
            _changePasswordUseCase = changePasswordUseCase;
            _logoutUseCase = logoutUseCase;
            _router = router;
            _logger = logger;
            _selectCameraUseCase = selectCameraUseCase;
            _cameraPreferences = cameraPreferences;
            _sessionStore = sessionStore;
            _editModeStore = editModeStore;
            _setEditModeUseCase = setEditModeUseCase;
            _setArTuningUseCase = setArTuningUseCase;
            _selectBodySegmentationUseCase = selectBodySegmentationUseCase;
            _setExperimentalFeaturesUseCase = setExperimentalFeaturesUseCase;
            _updateStore = updateStore;
            _checkForUpdateUseCase = checkForUpdateUseCase;
            _installUpdateUseCase = installUpdateUseCase;
            _creditsText = creditsText;

            _view.LanguageChanged += OnLanguageChanged;
            _view.CameraChanged += OnCameraChanged;
            _view.SegmentationLevelChanged += OnSegmentationLevelChanged;
            _view.SmoothingStepChanged += OnSmoothingStepChanged;
            _view.ExperimentalFeatureToggled += OnExperimentalFeatureToggled;
            _view.SaveClicked += OnSaveClicked;
            _view.CancelClicked += OnCancelClicked;
            _view.RestoreDefaultsClicked += OnRestoreDefaultsClicked;
            _view.ChangePasswordSubmitted += OnChangePasswordSubmitted;
            _view.EditModeToggled += OnEditModeToggled;
            _view.AboutOpened += OnAboutOpened;
            _view.UpdateClicked += OnUpdateClicked;
            _view.CreditsClicked += OnCreditsClicked;
            _view.SignOutClicked += OnSignOutClicked;
            // Detaching runs the cleanup. Without it, the store subscriptions below would keep
            // invoking RenderAbout and RenderAccount on this presenter after its view is gone.
            _view.RegisterCallback<DetachFromPanelEvent>(_ => OnDetached());
            _updateStore.Changed += RenderAbout;
            _sessionStore.Changed += RenderAccount;

            // LoadAndRender fills only the pending fields, so the saved fields are copied from
            // them next. For example, with cameras ["Front","Back"] and "Back" configured,
            // _pendingCamera becomes "Back" while _savedCamera is still "". Without the copy, an
            // immediate Save would rewrite the camera.
            LoadAndRender();
            RenderAbout();
            RenderAccount();
            _savedCamera = _pendingCamera;
            _savedSmoothingStep = _pendingSmoothingStep;
            _savedSegmentationLevel = _pendingSegmentationLevel;

            // If ConsumeAbout returns true, the About tab is shown after the initial render.
            if (settingsEntry.ConsumeAbout())
                _view.ShowAboutTab();
        }

        private void LoadAndRender()
        {
            // A fresh copy of the names. PreviewCamera passes positions in this list to the use
            // case, so the list must not change order while the screen is open.
            _cameraChoices = new List<string>(_selectCameraUseCase.GetAvailableInputCameraNames());
            _pendingLanguage = _languageStore.Language;
            _pendingCamera = CurrentCamera();
            // A null tuning or segmentation use case falls back to the class defaults instead of
            // throwing.
            _pendingSmoothingStep = _setArTuningUseCase?.SavedSmoothingStep ?? SetArTuningUseCase.DefaultSmoothingStep;
            _pendingSegmentationLevel = _selectBodySegmentationUseCase?.SavedLevel ?? SelectBodySegmentationUseCase.DefaultLevel;
            // Passes IsOn as the per-feature lookup, so each enum value starts from its currently
            // stored state.
            _pendingExperimentalFeatures = ExperimentalFeatures(_setExperimentalFeaturesUseCase.IsOn);
            _view.Render(BuildState());
        }

        /// <summary>
        /// The password arguments default to idle. Any render not made by HandleChangePasswordAsync
        /// clears the password feedback: toggling a feature after a failed attempt renders with an
        /// empty PasswordFeedback. IsAdmin and EditModeEnabled compare to true so that a null store
        /// reads as false.
        /// </summary>
        private SettingsViewState BuildState(bool isPasswordBusy = false, string passwordFeedback = "", bool passwordChangeSucceeded = false) =>
            new SettingsViewState
            {
                AvailableLanguages = _languageStore.Languages.Select(language => language.name).ToList(),
                SelectedLanguage = _languageStore.NameOf(_pendingLanguage),
                AvailableCameras = _cameraChoices,
                SelectedCamera = _pendingCamera,
                SegmentationLevelCount = SelectBodySegmentationUseCase.LevelCount,
                SegmentationLevel = _pendingSegmentationLevel,
                SmoothingStepCount = SetArTuningUseCase.SmoothingStepCount,
                SmoothingStep = _pendingSmoothingStep,
                ExperimentalFeatures = _pendingExperimentalFeatures,
                IsPasswordBusy = isPasswordBusy,
                PasswordFeedback = passwordFeedback,
                PasswordChangeSucceeded = passwordChangeSucceeded,
                IsAdmin = _sessionStore?.IsAdmin == true,
                EditModeEnabled = _editModeStore?.IsEnabled == true
            };

        /// <summary>
        /// Uses the configured camera only if it is still in the list. Otherwise it takes the first
        /// choice, or "" when there are none. For example, with choices ["Front","Back"] and "USB"
        /// configured, the result is "Front".
        /// </summary>
        private string CurrentCamera()
        {
            string configured = _cameraPreferences?.GetDefaultCamera();
            if (!string.IsNullOrEmpty(configured) && _cameraChoices.Contains(configured))
                return configured;
            return _cameraChoices.Count > 0 ? _cameraChoices[0] : string.Empty;
        }

        /// <summary>
        /// Names not found in Languages are ignored, so the pending language is unchanged. If two
        /// languages share a name, the first one wins.
        /// </summary>
        private void OnLanguageChanged(string languageName)
        {
            LanguageDto language = _languageStore.Languages.FirstOrDefault(candidate => candidate.name == languageName);
            if (language != null)
                _pendingLanguage = language.code;
        }

        /// <summary>
        /// Edit mode is applied immediately rather than staged for Save, so Cancel and detaching do
        /// not undo it. The re-render shows the store's resulting value.
        /// </summary>
        private void OnEditModeToggled(bool enabled)
        {
            _setEditModeUseCase.Execute(enabled);
            _view.Render(BuildState());
        }

        private void OnCameraChanged(string cameraName) => PreviewCamera(cameraName);

        /// <summary>
        /// The segmentation level is only staged. Unlike smoothing it is not previewed, so
        /// detaching has nothing to revert for it.
        /// </summary>
        private void OnSegmentationLevelChanged(int level) => _pendingSegmentationLevel = level;

        /// <summary>
        /// The smoothing step is previewed at once but persisted only on Save. OnDetached restores
        /// the saved step if the screen is left unsaved.
        /// </summary>
        private void OnSmoothingStepChanged(int step)
        {
            _pendingSmoothingStep = step;
            _setArTuningUseCase?.PreviewSmoothingStep(step);
        }

        /// <summary>
        /// Builds a map keyed by every declared ExperimentalFeature value, taking each value from
        /// the given lookup.
        /// </summary>
        private static Dictionary<ExperimentalFeature, bool> ExperimentalFeatures(Func<ExperimentalFeature, bool> isOn) =>
            Enum.GetValues(typeof(ExperimentalFeature)).Cast<ExperimentalFeature>()
                .ToDictionary(feature => feature, isOn);

        private void OnExperimentalFeatureToggled(ExperimentalFeature feature, bool isOn)
        {
            _pendingExperimentalFeatures[feature] = isOn;
            _view.Render(BuildState());
        }

        /// <summary>
        /// Each setting is written only when pending differs from saved, and saved is then updated.
        /// Because of that, the OnDetached that follows finds nothing to revert. For example,
        /// changing smoothing from 2 to 4 and saving writes 4 once and sets _savedSmoothingStep to
        /// 4.
        /// </summary>
        private void OnSaveClicked()
        {
            if (_pendingCamera != _savedCamera)
            {
                _selectCameraUseCase?.Save(_pendingCamera);
                _savedCamera = _pendingCamera;
            }
            if (_pendingSmoothingStep != _savedSmoothingStep)
            {
                _setArTuningUseCase?.SaveSmoothingStep(_pendingSmoothingStep);
                _savedSmoothingStep = _pendingSmoothingStep;
            }
            if (_pendingSegmentationLevel != _savedSegmentationLevel)
            {
                _selectBodySegmentationUseCase?.Save(_pendingSegmentationLevel);
                _savedSegmentationLevel = _pendingSegmentationLevel;
            }
            // Experimental features have no saved snapshot. Each pending value is compared with
            // the use case's current state, and only the ones that differ are saved.
            foreach (KeyValuePair<ExperimentalFeature, bool> feature in _pendingExperimentalFeatures)
            {
                if (feature.Value != _setExperimentalFeaturesUseCase.IsOn(feature.Key))
                    _setExperimentalFeaturesUseCase.Save(feature.Key, feature.Value);
            }
            // The language is compared with the store's current code, and it is applied last,
            // after the other writes.
            if (_pendingLanguage != _languageStore.Language)
                _setLanguageUseCase.Execute(_pendingLanguage);

            _logger.Log($"Settings saved — language: {_pendingLanguage}, camera: {_savedCamera}");
            _router.Show(ScreenId.CharacterBuilder);
        }

        /// <summary>
        /// Cancel persists nothing. Live camera or smoothing previews are undone only by OnDetached
        /// when the view leaves its panel.
        /// </summary>
        private void OnCancelClicked() => _router.Show(ScreenId.CharacterBuilder);

        /// <summary>
        /// Resets only the pending values and previews. Nothing is persisted until Save. The camera
        /// resets to the first choice, or stays unchanged when there are no cameras. The language
        /// resets to the store's default code.
        /// </summary>
        private void OnRestoreDefaultsClicked()
        {
            _pendingLanguage = _languageStore.DefaultLanguage;
            if (_cameraChoices.Count > 0) PreviewCamera(_cameraChoices[0]);
            _pendingSmoothingStep = SetArTuningUseCase.DefaultSmoothingStep;
            _setArTuningUseCase?.PreviewSmoothingStep(SetArTuningUseCase.DefaultSmoothingStep);
            _pendingSegmentationLevel = SelectBodySegmentationUseCase.DefaultLevel;
            // Every feature gets the same DefaultIsOn value rather than a per-feature default.
            _pendingExperimentalFeatures = ExperimentalFeatures(_ => SetExperimentalFeaturesUseCase.DefaultIsOn);
            _view.Render(BuildState());
        }

        /// <summary>
        /// Removes the store subscriptions added in the constructor and then reverts previews.
        /// After a Save, pending equals saved, so nothing is reverted.
        /// </summary>
        private void OnDetached()
        {
            _updateStore.Changed -= RenderAbout;
            _sessionStore.Changed -= RenderAccount;

            // Navigating away (not saving) must not leak the preview to other screens.
            if (_pendingCamera != _savedCamera)
                PreviewCamera(_savedCamera);
            // Only the preview is reset here, and _pendingSmoothingStep keeps its value.
            if (_pendingSmoothingStep != _savedSmoothingStep)
                _setArTuningUseCase?.PreviewSmoothingStep(_savedSmoothingStep);
        }

        /// <summary>
        /// The returned task is not awaited. The About pane re-renders whenever UpdateStore raises
        /// Changed.
        /// </summary>
        private void OnAboutOpened() => _checkForUpdateUseCase.ExecuteAsync();

        private void OnUpdateClicked() => _installUpdateUseCase.ExecuteAsync();

        private void OnCreditsClicked()
        {
            // The modal removes itself from the hierarchy when it raises Closed. The presenter
            // keeps no reference to it.
            var modal = new CreditsModal(_languageStore, _creditsText);
            modal.Closed += () => modal.RemoveFromHierarchy();
            _view.Add(modal);
        }

        private void OnSignOutClicked() => _logoutUseCase.Execute();

        /// <summary>
        /// Account details are rendered apart from BuildState, so session changes do not reset
        /// pending settings or password feedback.
        /// </summary>
        private void RenderAccount() => _view.RenderAccount(new SettingsAccountViewState
        {
            Email = _sessionStore.Email,
            IsOffline = _sessionStore.IsOffline
        });

        private void RenderAbout() => _view.RenderAbout(BuildAboutState());

        /// <summary>
        /// A launcher-managed install always gets the restart hint, whatever its update status.
        /// Otherwise the text and button flags follow UpdateStore.Status. Statuses without their
        /// own arm fall to the "Checking for updates..." default.
        /// </summary>
        private SettingsAboutViewState BuildAboutState()
        {
            var versionText = _languageStore.Translate("Version {0}", _updateStore.CurrentVersion);
            // This is null when there is no LatestRelease, and it is then passed as is into the
            // version-formatting strings.
            var availableVersion = _updateStore.LatestRelease?.version;

            if (_updateStore.IsLauncherManaged)
                return new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = _languageStore.Translate("Restart the launcher to check for updates.")
                };

            // Only UpdateAvailable and InstallFailed enable the button. Downloading and Restarting
            // show it disabled. While downloading, a progress of 0.427 shows "42%" because the
            // cast truncates, and 1.0 or more switches to "Preparing".
            return _updateStore.Status switch
            {
                UpdateStatus.UpToDate => new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = _languageStore.Translate("ZenneLor is up to date.")
                },
                UpdateStatus.CheckFailed => new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = _languageStore.Translate(_updateStore.Error)
                },
                UpdateStatus.UpdateAvailable => new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = _languageStore.Translate("Version {0} is available. ZenneLor will restart to install it.", availableVersion),
                    ShowUpdateButton = true,
                    UpdateButtonEnabled = true
                },
                UpdateStatus.Downloading => new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = _updateStore.DownloadProgress >= 1f
                        ? _languageStore.Translate("Preparing version {0}...", availableVersion)
                        : _languageStore.Translate("Downloading version {0}... {1}%", availableVersion, (int)(_updateStore.DownloadProgress * 100f)),
                    ShowUpdateButton = true
                },
                UpdateStatus.Restarting => new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = _languageStore.Translate("Restarting to install version {0}...", availableVersion),
                    ShowUpdateButton = true
                },
                UpdateStatus.InstallFailed => new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = _languageStore.Translate(_updateStore.Error),
                    StatusIsError = true,
                    ShowUpdateButton = true,
                    UpdateButtonEnabled = true,
                    UpdateButtonText = _languageStore.Translate("Try Again")
                },
                _ => new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = _languageStore.Translate("Checking for updates...")
                }
            };
        }

        /// <summary>
        /// Names not in _cameraChoices are ignored, leaving the pending camera unchanged. Otherwise
        /// the use case gets both the list index and the name.
        /// </summary>
        private void PreviewCamera(string cameraName)
        {
            int index = _cameraChoices.IndexOf(cameraName);
            if (index < 0) return;
            _pendingCamera = cameraName;
            _selectCameraUseCase?.Preview(index, cameraName);
        }

        private void OnChangePasswordSubmitted(string currentPassword, string newPassword)
        {
            // The task is discarded so the event handler returns at once. Busy state and outcome
            // reach the view through renders inside HandleChangePasswordAsync.
            _ = HandleChangePasswordAsync(currentPassword, newPassword);
        }

        private async Task HandleChangePasswordAsync(string currentPassword, string newPassword)
        {
            // This busy render goes out before the await, so the view reflects IsPasswordBusy
            // while the request runs.
            _view.Render(BuildState(isPasswordBusy: true));

            // The first argument is passed as string.Empty, and only the current and new passwords
            // come from the view.
            Result<bool> result = await _changePasswordUseCase.ExecuteAsync(string.Empty, currentPassword, newPassword);
            if (!result.IsSuccess)
            {
                // A failure renders the translated error with busy cleared and
                // PasswordChangeSucceeded false.
                _view.Render(BuildState(passwordFeedback: _languageStore.Translate(result.Error)));
                return;
            }

            // Success renders the confirmation with PasswordChangeSucceeded true. No navigation or
            // logout follows.
            _logger.Log("Password changed — session kept, user remains signed in.");
            _view.Render(BuildState(passwordFeedback: _languageStore.Translate("Password changed successfully."), passwordChangeSucceeded: true));
        }
    }

    /// <summary>
    /// A snapshot that the view renders from. AvailableCameras and ExperimentalFeatures reference
    /// the presenter's own list and dictionary rather than copies.
    /// </summary>
    public sealed class SettingsViewState
    {
        public List<string> AvailableLanguages { get; init; }
        public string SelectedLanguage { get; init; }
        public List<string> AvailableCameras { get; init; }
        public string SelectedCamera { get; init; }
        public int SegmentationLevelCount { get; init; }
        public int SegmentationLevel { get; init; }
        public int SmoothingStepCount { get; init; }
        public int SmoothingStep { get; init; }
        public IReadOnlyDictionary<ExperimentalFeature, bool> ExperimentalFeatures { get; init; }
        public string PasswordFeedback { get; init; }
        public bool IsPasswordBusy { get; init; }
        public bool PasswordChangeSucceeded { get; init; }
        public bool IsAdmin { get; init; }
        public bool EditModeEnabled { get; init; }
    }

    /// <summary>
    /// Rendered on its own through RenderAccount whenever SessionStore raises Changed.
    /// </summary>
    public sealed class SettingsAccountViewState
    {
        public string Email { get; init; } = string.Empty;
        public bool IsOffline { get; init; }
    }

    /// <summary>
    /// UpdateButtonText is left null except in the InstallFailed state, and StatusIsError is set
    /// only there.
    /// </summary>
    public sealed class SettingsAboutViewState
    {
        public string VersionText { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
        public bool StatusIsError { get; init; }
        public bool ShowUpdateButton { get; init; }
        public bool UpdateButtonEnabled { get; init; }
        public string UpdateButtonText { get; init; }
    }
}
