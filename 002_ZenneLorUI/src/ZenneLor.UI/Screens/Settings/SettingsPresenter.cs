/*
 * Runs the settings screen: it loads the camera list, language and AR tuning values into pending
 * fields, renders them through the view and reacts to the view's events. Camera and tuning edits
 * are applied at once as previews. Save writes only the values that differ from the saved
 * baseline, and detaching from the panel puts unsaved previews back. The About and Account
 * sections are redrawn whenever UpdateStore or SessionStore raises Changed. Password change and
 * update check or install start without being awaited, and they report back through a later render
 * or the stores.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AR;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Settings;
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Settings
{
    /// <summary>
    /// Keeps a saved/pending pair for the camera and for each tuning value. Pending follows the
    /// user's edits and previews, and saved is the baseline that Save and OnDetached compare
    /// against.
    /// </summary>
    public sealed class SettingsPresenter
    {
        private readonly SettingsView _view;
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
        private readonly IArTuningPreferences _arTuningPreferences;
        private readonly UpdateStore _updateStore;
        private readonly CheckForUpdateUseCase _checkForUpdateUseCase;
        private readonly InstallUpdateUseCase _installUpdateUseCase;

        // Built-in fallback defaults for the AR tuning sliders.
        private const float DefaultSmoothingFactor = 0.8f;

        private const float DefaultBodyMaterialThreshold = 0.9f;

        /// <summary>
        /// Only "English" is offered. Save logs the language but nothing here stores it.
        /// </summary>
        private string _pendingLanguage = "English";
        /// <summary>
        /// Filled in LoadAndRender, and the view state is handed this same list instance. A
        /// camera's position in it is the index passed to Preview.
        /// </summary>
        private System.Collections.Generic.List<string> _cameraChoices = new System.Collections.Generic.List<string>();

        // Session-scoped — the value last committed, and the most recent one chosen here.
        private string _savedCamera = string.Empty;
        private string _pendingCamera = string.Empty;

        // Same session-scoped pattern as the camera pair above — the last-committed AR Tuning
        // values, and the values currently presented.
        private float _savedSmoothingFactor = DefaultSmoothingFactor;
        /// <summary>
        /// The saved and pending values are compared with exact float equality. Dragging from 0.8
        /// to 0.85 and back to 0.8 therefore counts as unchanged, and Save writes nothing.
        /// </summary>
        private float _pendingSmoothingFactor = DefaultSmoothingFactor;
        private float _savedBodyMaterialThreshold = DefaultBodyMaterialThreshold;
        private float _pendingBodyMaterialThreshold = DefaultBodyMaterialThreshold;

        public SettingsPresenter(
            SettingsView view,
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
            IArTuningPreferences arTuningPreferences,
            UpdateStore updateStore,
            CheckForUpdateUseCase checkForUpdateUseCase,
            InstallUpdateUseCase installUpdateUseCase,
            SettingsEntryIntent settingsEntry)
        {
            // cameraPreferences and arTuningPreferences may be null; their reads fall back to the
            // empty camera check and the Default constants.
            _view = view;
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
            _arTuningPreferences = arTuningPreferences;
            _updateStore = updateStore;
            _checkForUpdateUseCase = checkForUpdateUseCase;
            _installUpdateUseCase = installUpdateUseCase;

            // Handlers are attached before the first render. Of these subscriptions, only the two
            // store ones are removed, in OnDetached.
            _view.LanguageChanged += OnLanguageChanged;
            _view.CameraChanged += OnCameraChanged;
            _view.SmoothingFactorChanged += OnSmoothingFactorChanged;
            _view.BodyMaterialThresholdChanged += OnBodyMaterialThresholdChanged;
            _view.SaveClicked += OnSaveClicked;
            _view.CancelClicked += OnCancelClicked;
            _view.RestoreDefaultsClicked += OnRestoreDefaultsClicked;
            _view.ChangePasswordSubmitted += OnChangePasswordSubmitted;
            _view.EditModeToggled += OnEditModeToggled;
            _view.AboutOpened += OnAboutOpened;
            _view.UpdateClicked += OnUpdateClicked;
            _view.SignOutClicked += OnSignOutClicked;
            // Removal from the panel is the one place where unsaved previews are put back.
            _view.RegisterCallback<DetachFromPanelEvent>(_ => OnDetached());
            _updateStore.Changed += RenderAbout;
            _sessionStore.Changed += RenderAccount;

            // LoadAndRender must run before the baseline copy below. Without that order the saved
            // fields would keep their initial values, and the first Save would write the loaded
            // values back as if they had been changed.
            LoadAndRender();
            RenderAbout();
            RenderAccount();

            // The values loaded when the screen opens become the last-committed baseline.
            _savedCamera = _pendingCamera;
            _savedSmoothingFactor = _pendingSmoothingFactor;
            _savedBodyMaterialThreshold = _pendingBodyMaterialThreshold;

            // With an About entry intent the screen opens straight on the About tab.
            if (settingsEntry.ConsumeAbout())
            {
                _view.ShowAboutTab();
            }
        }

        /// <summary>
        /// The camera list is read before CurrentCamera runs, because CurrentCamera checks the
        /// stored name against that list.
        /// </summary>
        private void LoadAndRender()
        {
            _cameraChoices = new System.Collections.Generic.List<string>(_selectCameraUseCase.GetAvailableInputCameraNames());
            _pendingLanguage = "English";
            _pendingCamera = CurrentCamera();
            // With no preferences object, or a null reading, the slider starts at 0.8 (or 0.9 for
            // the threshold).
            _pendingSmoothingFactor = _arTuningPreferences?.GetSmoothingFactor() ?? DefaultSmoothingFactor;
            _pendingBodyMaterialThreshold = _arTuningPreferences?.GetBodyMaterialThreshold() ?? DefaultBodyMaterialThreshold;

            _view.Render(BuildState());
        }

        /// <summary>
        /// Every render rebuilds the whole state from the pending fields. The password arguments
        /// default to idle with no feedback, so a render from any other handler clears earlier
        /// password feedback. IsAdmin and EditModeEnabled come out false when their store is null.
        /// </summary>
        private SettingsViewState BuildState(
            bool isPasswordBusy = false,
            string passwordFeedback = "",
            bool passwordChangeSucceeded = false)
        {
            return new SettingsViewState
            {
                AvailableLanguages = new System.Collections.Generic.List<string> { "English" },
                SelectedLanguage = _pendingLanguage,

                AvailableCameras = _cameraChoices,
                SelectedCamera = _pendingCamera,

                SmoothingFactor = _pendingSmoothingFactor,
                BodyMaterialThreshold = _pendingBodyMaterialThreshold,

                IsPasswordBusy = isPasswordBusy,
                PasswordFeedback = passwordFeedback,
                PasswordChangeSucceeded = passwordChangeSucceeded,

                IsAdmin = _sessionStore is { IsAdmin: true },
                EditModeEnabled = _editModeStore is { IsEnabled: true }
            };
        }

        // The stored default camera is used only if it still matches one of the enumerated
        // choices; otherwise the first choice is used.
        private string CurrentCamera()
        {
            // Example: with choices ["A","B"], a stored "B" gives "B", while a stored "C", an
            // empty value or a null gives "A". With no choices the result is the empty string.
            var saved = _cameraPreferences?.GetDefaultCamera();

            if (!string.IsNullOrEmpty(saved) && _cameraChoices.Contains(saved))
            {
                return saved;
            }

            return _cameraChoices.Count > 0 ? _cameraChoices[0] : string.Empty;
        }

        private void OnLanguageChanged(string language)
        {
            _pendingLanguage = language;
        }

        private void OnEditModeToggled(bool enabled)
        {
            // Edit mode is applied at once and is not part of Save or Cancel. The re-render then
            // reads the new flag from EditModeStore.
            _setEditModeUseCase.Execute(enabled);

            _view.Render(BuildState());
        }

        private void OnCameraChanged(string cameraName)
        {
            // PreviewCamera ignores names not in the list, so such a name changes neither the
            // pending camera nor the preview.
            PreviewCamera(cameraName);
        }

        private void OnSmoothingFactorChanged(float value)
        {
            _pendingSmoothingFactor = value;
            // The value is applied live but not persisted. This handler does not re-render, since
            // the view already shows the slider position.
            _setArTuningUseCase?.PreviewSmoothingFactor(value);
        }

        private void OnBodyMaterialThresholdChanged(float value)
        {
            _pendingBodyMaterialThreshold = value;
            _setArTuningUseCase?.PreviewBodyMaterialThreshold(value);
        }

        private void OnSaveClicked()
        {
            // After each write the saved field is moved to the pending value, so a later
            // OnDetached finds no difference and reverts nothing.
            if (_pendingCamera != _savedCamera)
            {
                _selectCameraUseCase?.Save(_pendingCamera);
                _savedCamera = _pendingCamera;
            }

            if (_pendingSmoothingFactor != _savedSmoothingFactor)
            {
                _setArTuningUseCase?.SaveSmoothingFactor(_pendingSmoothingFactor);
                _savedSmoothingFactor = _pendingSmoothingFactor;
            }

            if (_pendingBodyMaterialThreshold != _savedBodyMaterialThreshold)
            {
                _setArTuningUseCase?.SaveBodyMaterialThreshold(_pendingBodyMaterialThreshold);
                _savedBodyMaterialThreshold = _pendingBodyMaterialThreshold;
            }

            // The camera shown here is the saved one, which matches pending after the block above.
            _logger.Log($"Settings saved — language: {_pendingLanguage}, camera: {_savedCamera}");
            _router.Show(ScreenId.CharacterBuilder, true);
        }

        private void OnCancelClicked()
        {
            // Cancel leaves the pending values as they are; putting back the previews is left to
            // OnDetached.
            _router.Show(ScreenId.CharacterBuilder, true);
        }

        private void OnRestoreDefaultsClicked()
        {
            // Defaults are previews only. Nothing is written until Save, and OnDetached reverts
            // them like any other edit.
            _pendingLanguage = "English";

            // With no cameras the pending camera stays as it was.
            if (_cameraChoices.Count > 0)
            {
                // Restore defaults uses the first choice, captured once at load, and is still
                // only a preview until Save.
                PreviewCamera(_cameraChoices[0]);
            }

            _pendingSmoothingFactor = DefaultSmoothingFactor;
            _setArTuningUseCase?.PreviewSmoothingFactor(DefaultSmoothingFactor);

            _pendingBodyMaterialThreshold = DefaultBodyMaterialThreshold;
            _setArTuningUseCase?.PreviewBodyMaterialThreshold(DefaultBodyMaterialThreshold);

            // Rendering pushes the default values back into the sliders, because the handlers that
            // set these fields do not re-render.
            _view.Render(BuildState());
        }

        private void OnDetached()
        {
            // Removing these handlers stops store changes from rendering into a view that is no
            // longer on its panel.
            _updateStore.Changed -= RenderAbout;
            _sessionStore.Changed -= RenderAccount;

            // A previewed-but-unsaved camera change reverts to the last-saved camera on leave.
            if (_pendingCamera != _savedCamera)
            {
                // If the saved camera is empty or no longer in the list, PreviewCamera returns
                // early and the pending camera stays as it is.
                PreviewCamera(_savedCamera);
            }

            // Previewed-but-unsaved AR tuning values revert to the last-saved values on leave.
            if (_pendingSmoothingFactor != _savedSmoothingFactor)
            {
                // Pending is reset together with the preview, so the two stay equal to saved once
                // the screen is gone.
                _pendingSmoothingFactor = _savedSmoothingFactor;
                _setArTuningUseCase?.PreviewSmoothingFactor(_savedSmoothingFactor);
            }

            if (_pendingBodyMaterialThreshold != _savedBodyMaterialThreshold)
            {
                _pendingBodyMaterialThreshold = _savedBodyMaterialThreshold;
                _setArTuningUseCase?.PreviewBodyMaterialThreshold(_savedBodyMaterialThreshold);
            }
        }

        private void OnAboutOpened()
        {
            // Fire-and-forget — UpdateStore (observed by RenderAbout) is the single source of
            // truth for the status text, so this call's own return value needs no handler here.
            _checkForUpdateUseCase.ExecuteAsync();
        }

        private void OnUpdateClicked()
        {
            // Fire-and-forget — the outcome is observed back through UpdateStore.
            _installUpdateUseCase.ExecuteAsync();
        }

        private void OnSignOutClicked()
        {
            // Nothing is rendered here. Any change to the session reaches the Account section
            // through SessionStore.Changed.
            _logoutUseCase.Execute();
        }

        private void RenderAccount()
        {
            // Reads the store's current email and offline flag each time, so each Changed event
            // shows the latest values.
            _view.RenderAccount(new SettingsAccountViewState
            {
                Email = _sessionStore.Email,
                IsOffline = _sessionStore.IsOffline
            });
        }

        private void RenderAbout()
        {
            _view.RenderAbout(BuildAboutState());
        }

        private SettingsAboutViewState BuildAboutState()
        {
            var versionText = $"Version {_updateStore.CurrentVersion}";
            // This is null when no latest release is known, and interpolation then prints nothing
            // in its place.
            var updateText = _updateStore.LatestRelease?.version;

            // A launcher-managed install always shows this fixed text, whatever the status, and
            // gets no update button.
            if (_updateStore.IsLauncherManaged)
            {
                return new SettingsAboutViewState
                {
                    VersionText = versionText,
                    StatusText = "Restart the launcher to check for updates."
                };
            }

            // Every status maps to a fresh state object; fields not set keep their defaults, so
            // the update button stays hidden unless set.
            switch (_updateStore.Status)
            {
                case UpdateStatus.UpToDate:
                    return new SettingsAboutViewState
                    {
                        VersionText = versionText,
                        StatusText = "ZenneLor is up to date."
                    };

                // The error is shown as plain status text, without StatusIsError and without a
                // button.
                case UpdateStatus.Failed:
                    return new SettingsAboutViewState
                    {
                        VersionText = versionText,
                        StatusText = _updateStore.Error
                    };

                // This is the only state that starts with an enabled update button; its click runs
                // the install use case.
                case UpdateStatus.UpdateAvailable:
                    return new SettingsAboutViewState
                    {
                        VersionText = versionText,
                        StatusText = $"Version {updateText} is available. ZenneLor will restart to install it.",
                        ShowUpdateButton = true,
                        UpdateButtonEnabled = true
                    };

                case UpdateStatus.Downloading:
                {
                    // The percent is truncated, so 0.456 shows as 45%. Once progress reaches 1 the
                    // text reads "Preparing" instead of 100%.
                    var percent = (int)(_updateStore.DownloadProgress * 100);
                    return new SettingsAboutViewState
                    {
                        VersionText = versionText,
                        // A finished transfer is not yet installed, so it reads as "Preparing".
                        StatusText = _updateStore.DownloadProgress >= 1f
                            ? $"Preparing version {updateText}..."
                            : $"Downloading version {updateText}... {percent}%",
                        ShowUpdateButton = true
                    };
                }

                // The button stays shown but not enabled while the install runs.
                case UpdateStatus.Installing:
                    return new SettingsAboutViewState
                    {
                        VersionText = versionText,
                        StatusText = $"Restarting to install version {updateText}...",
                        ShowUpdateButton = true
                    };

                // The error text is marked as an error, and the enabled button is relabelled so
                // that a click runs the install again.
                case UpdateStatus.UpdateReady:
                    return new SettingsAboutViewState
                    {
                        VersionText = versionText,
                        StatusText = _updateStore.Error,
                        StatusIsError = true,
                        ShowUpdateButton = true,
                        UpdateButtonEnabled = true,
                        UpdateButtonText = "Try Again"
                    };

                // Any status not listed above, including the one before the first check finishes,
                // shows the checking text.
                default:
                    return new SettingsAboutViewState
                    {
                        VersionText = versionText,
                        StatusText = "Checking for updates..."
                    };
            }
        }

        private void PreviewCamera(string cameraName)
        {
            // The index and the name both go to Preview. A name missing from the list returns
            // before pending or preview changes.
            var index = _cameraChoices.IndexOf(cameraName);

            if (index < 0)
            {
                return;
            }

            _pendingCamera = cameraName;
            _selectCameraUseCase?.Preview(index, cameraName);
        }

        private void OnChangePasswordSubmitted(string currentPassword, string newPassword)
        {
            // Fire-and-forget — the returned task is owned by no one but the presenter.
            _ = HandleChangePasswordAsync(currentPassword, newPassword);
        }

        /// <summary>
        /// Shows the busy state before awaiting and one final state after it. The tuning and camera
        /// fields are read again at each render, so edits made while waiting are kept.
        /// </summary>
        private async Task HandleChangePasswordAsync(string currentPassword, string newPassword)
        {
            _view.Render(BuildState(isPasswordBusy: true));

            // Uses the email of the current session, read when the request starts.
            var result = await _changePasswordUseCase.ExecuteAsync(
                email: _sessionStore.Email,
                currentPassword: currentPassword,
                newPassword: newPassword);

            if (!result.IsSuccess)
            {
                // On failure the use case's error text becomes the feedback, and the busy state is
                // cleared so the form can be sent again.
                _view.Render(BuildState(isPasswordBusy: false, passwordFeedback: result.Error));
                return;
            }

            _logger.Log("Password changed — session kept, user remains signed in.");
            _view.Render(BuildState(
                isPasswordBusy: false,
                passwordFeedback: "Password changed successfully.",
                passwordChangeSucceeded: true));
        }
    }
}
