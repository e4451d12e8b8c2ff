/*
 * Builds the Settings screen from a cloned UXML tree and turns its controls into events for the
 * presenter, which answers by calling Render, RenderAccount and RenderAbout. The renders set
 * control values without notifying. The view keeps the last smoothing step, the last segmentation
 * level and the choice lists, so that user moves are compared against them and only real changes
 * raise events. ValidatePassword combines the three password fields with the busy and offline
 * flags that the renders set; it runs after every field edit and after each render that touches
 * them.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Localization;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Screens.Settings
{
    /// <summary>
    /// View over the Settings UXML: General, Account and About tabs. Raises events for the
    /// presenter, which keeps the pending values, and draws the states it renders.
    /// </summary>
    public sealed class SettingsView : VisualElement
    {
        /// <summary>
        /// The order fixes each tab's index. Element names are built from the slug, as
        /// "settings-tab-general" and "settings-page-general", and AboutTab (2) must remain the
        /// index of "about".
        /// </summary>
        private static readonly string[] TabSlugs = { "general", "account", "about" };
        private const int AboutTab = 2;

        private readonly LanguageStore _languageStore;
        private readonly PopupMenu _choiceMenu;
        private readonly Button[] _tabButtons = new Button[TabSlugs.Length];
        private readonly VisualElement[] _tabPages = new VisualElement[TabSlugs.Length];
        private readonly Button _languageButton;
        private readonly Button _cameraButton;
        private readonly StepperSliderElement _smoothingSlider;
        private readonly StepperSliderElement _segmentationSlider;
        private readonly VisualElement _experimentalList;
        private readonly Dictionary<ExperimentalFeature, Toggle> _experimentalToggles = new();
        private readonly VisualElement _editModeRow;
        private readonly Toggle _editModeToggle;
        private readonly Label _emailLabel;
        private readonly Label _offlineLabel;
        private readonly TextField _currentPasswordField;
        private readonly TextField _newPasswordField;
        private readonly TextField _confirmPasswordField;
        private readonly Button _changePasswordButton;
        private readonly Label _passwordFeedback;
        private readonly Label _versionLabel;
        private readonly Label _updateStatusLabel;
        private readonly Button _updateButton;

        /// <summary>
        /// These stay empty until the first Render, so a menu opened before then lists nothing.
        /// </summary>
        private IReadOnlyList<string> _languages = Array.Empty<string>();
        private IReadOnlyList<string> _cameras = Array.Empty<string>();
        /// <summary>
        /// These hold the last step and level the view knows of. The slider handlers raise a change
        /// only when a move lands on a different value, and Render overwrites them so that
        /// presenter updates are not echoed back.
        /// </summary>
        private int _smoothingStep;
        private int _segmentationLevel;
        /// <summary>
        /// Starts at -1 so that ShowTab(0) in the constructor is not skipped as a repeat of the
        /// current tab.
        /// </summary>
        private int _activeTab = -1;
        private bool _isPasswordBusy;
        private bool _isOffline;

        public event Action<string> LanguageChanged;
        public event Action<string> CameraChanged;
        public event Action<int> SegmentationLevelChanged;
        public event Action<int> SmoothingStepChanged;
        public event Action<ExperimentalFeature, bool> ExperimentalFeatureToggled;
        public event Action SaveClicked;
        public event Action CancelClicked;
        public event Action RestoreDefaultsClicked;
        public event Action<string, string> ChangePasswordSubmitted;
        public event Action<bool> EditModeToggled;
        public event Action AboutOpened;
        public event Action UpdateClicked;
        public event Action CreditsClicked;
        public event Action SignOutClicked;

        public SettingsView(VisualTreeAsset template, ScreenChromeContext chrome)
        {
            // The template must contain every element queried below: Q returns null for a missing
            // name, and the member access that follows would then throw.
            template.CloneTree(this);
            UxmlText.Translate(this, chrome.LanguageStore);
            style.flexGrow = 1f;

            _languageStore = chrome.LanguageStore;
            new ScreenChrome(this, ScreenId.Settings, chrome);
            _choiceMenu = new PopupMenu(this);

            for (var i = 0; i < TabSlugs.Length; i++)
            {
                // A per-iteration copy is needed because a for loop shares one variable, and every
                // handler would otherwise see its final value of 3.
                var tab = i;
                _tabButtons[i] = this.Q<Button>("settings-tab-" + TabSlugs[i]);
                _tabPages[i] = this.Q<VisualElement>("settings-page-" + TabSlugs[i]);
                _tabButtons[i].clicked += () => ShowTab(tab);
            }

            // General
            _languageButton = this.Q<Button>("settings-language-btn");
            // The handler reads _languages when clicked, so the menu lists whatever the latest
            // Render supplied.
            _languageButton.clicked += () => OpenChoices(_languageButton, _languages, name => LanguageChanged?.Invoke(name));
            _cameraButton = this.Q<Button>("settings-camera-btn");
            _cameraButton.clicked += () => OpenChoices(_cameraButton, _cameras, name => CameraChanged?.Invoke(name));
            // Example: with a last known step of 2, a move that rounds to 3 stores 3 and raises
            // SmoothingStepChanged(3); a further move that still rounds to 3 raises nothing.
            _smoothingSlider = AddStepSlider("settings-smoothing-host", step =>
            {
                if (step == _smoothingStep) return;
                _smoothingStep = step;
                SmoothingStepChanged?.Invoke(step);
            });
            _segmentationSlider = AddStepSlider("settings-segmentation-host", level =>
            {
                if (level == _segmentationLevel) return;
                _segmentationLevel = level;
                SegmentationLevelChanged?.Invoke(level);
            });
            _experimentalList = this.Q<VisualElement>("settings-experimental-list");
            _editModeRow = this.Q<VisualElement>("settings-edit-mode-row");
            _editModeToggle = this.Q<Toggle>("settings-edit-mode-toggle");
            // Fires on user clicks; Render sets this toggle without notifying, so the presenter's
            // own value is not reported back to it.
            _editModeToggle.RegisterValueChangedCallback(evt => EditModeToggled?.Invoke(evt.newValue));
            this.Q<Button>("settings-save-btn").clicked += () => SaveClicked?.Invoke();
            this.Q<Button>("settings-cancel-btn").clicked += () => CancelClicked?.Invoke();
            this.Q<Button>("settings-restore-defaults-btn").clicked += () => RestoreDefaultsClicked?.Invoke();

            // Account
            _emailLabel = this.Q<Label>("settings-account-email");
            _offlineLabel = this.Q<Label>("settings-account-offline");
            _currentPasswordField = this.Q<TextField>("settings-current-password-field");
            _newPasswordField = this.Q<TextField>("settings-new-password-field");
            _confirmPasswordField = this.Q<TextField>("settings-confirm-password-field");
            _changePasswordButton = this.Q<Button>("settings-change-password-btn");
            _passwordFeedback = this.Q<Label>("settings-password-feedback");
            foreach (var field in new[] { _currentPasswordField, _newPasswordField, _confirmPasswordField })
            {
                field.RegisterValueChangedCallback(_ => ValidatePassword());
            }
            // Only the current and new passwords are sent. The confirmation is checked in
            // ValidatePassword, which keeps this button disabled until the two match.
            _changePasswordButton.clicked += () =>
                ChangePasswordSubmitted?.Invoke(_currentPasswordField.value, _newPasswordField.value);
            this.Q<Button>("settings-sign-out-btn").clicked += () => SignOutClicked?.Invoke();

            // About
            _versionLabel = this.Q<Label>("settings-version-label");
            _updateStatusLabel = this.Q<Label>("settings-update-status");
            _updateButton = this.Q<Button>("settings-update-btn");
            _updateButton.clicked += () => UpdateClicked?.Invoke();
            this.Q<Button>("settings-credits-btn").clicked += () => CreditsClicked?.Invoke();

            _passwordFeedback.style.display = DisplayStyle.None;
            _offlineLabel.style.display = DisplayStyle.None;
            _updateButton.style.display = DisplayStyle.None;
            // With all fields empty, the button starts disabled.
            ValidatePassword();
            ShowTab(0);
        }

        public void Render(SettingsViewState state)
        {
            // Null lists from the state become empty ones, so the Count checks and menus below
            // never see null.
            _languages = state.AvailableLanguages ?? new List<string>();
            _cameras = state.AvailableCameras ?? new List<string>();
            _languageButton.text = state.SelectedLanguage ?? string.Empty;
            // With no cameras, the button shows the translated "No camera found" and is disabled,
            // so no empty menu can open.
            _cameraButton.text = _cameras.Count > 0 ? state.SelectedCamera : _languageStore.Translate("No camera found");
            _cameraButton.SetEnabled(_cameras.Count > 0);

            _smoothingStep = state.SmoothingStep;
            // The slider runs from 0 to count minus one: a count of 5 gives 0..4, and a count of 0
            // gives 0..0 rather than a reversed range.
            _smoothingSlider.SetRangeAndValue(0, Mathf.Max(0, state.SmoothingStepCount - 1), state.SmoothingStep);
            _segmentationLevel = state.SegmentationLevel;
            _segmentationSlider.SetRangeAndValue(0, Mathf.Max(0, state.SegmentationLevelCount - 1), state.SegmentationLevel);

            // A toggle is made only the first time its feature appears and is never removed, so a
            // feature missing from a later state keeps its toggle and last value.
            if (state.ExperimentalFeatures != null)
            {
                foreach (var feature in state.ExperimentalFeatures)
                {
                    ExperimentalToggle(feature.Key).SetValueWithoutNotify(feature.Value);
                }
            }

            _editModeRow.style.display = state.IsAdmin ? DisplayStyle.Flex : DisplayStyle.None;
            _editModeToggle.SetValueWithoutNotify(state.EditModeEnabled);

            _isPasswordBusy = state.IsPasswordBusy;
            // The fields are cleared without events; the ValidatePassword call at the end then
            // disables the button, because the current password is empty.
            if (state.PasswordChangeSucceeded)
            {
                _currentPasswordField.SetValueWithoutNotify(string.Empty);
                _newPasswordField.SetValueWithoutNotify(string.Empty);
                _confirmPasswordField.SetValueWithoutNotify(string.Empty);
            }
            var hasFeedback = !string.IsNullOrEmpty(state.PasswordFeedback);
            _passwordFeedback.text = state.PasswordFeedback ?? string.Empty;
            _passwordFeedback.style.display = hasFeedback ? DisplayStyle.Flex : DisplayStyle.None;
            // The success class is on only after a successful change, so otherwise the same label
            // shows feedback without it.
            _passwordFeedback.EnableInClassList("settings-password-feedback--success", state.PasswordChangeSucceeded);
            ValidatePassword();
        }

        public void RenderAccount(SettingsAccountViewState state)
        {
            _emailLabel.text = state.Email ?? string.Empty;
            _isOffline = state.IsOffline;
            _offlineLabel.style.display = state.IsOffline ? DisplayStyle.Flex : DisplayStyle.None;
            // Going offline disables the change-password button even when the fields are valid.
            ValidatePassword();
        }

        public void RenderAbout(SettingsAboutViewState state)
        {
            _versionLabel.text = state.VersionText ?? string.Empty;
            _updateStatusLabel.text = state.StatusText ?? string.Empty;
            _updateStatusLabel.EnableInClassList("settings-update-status--error", state.StatusIsError);
            _updateButton.style.display = state.ShowUpdateButton ? DisplayStyle.Flex : DisplayStyle.None;
            _updateButton.SetEnabled(state.UpdateButtonEnabled);
            // When the state gives no button text, the button falls back to the translated
            // "Update".
            _updateButton.text = state.UpdateButtonText ?? _languageStore.Translate("Update");
        }

        public void ShowAboutTab() => ShowTab(AboutTab);

        private void ShowTab(int tab)
        {
            // A click on the tab already open does nothing, so AboutOpened fires once per switch
            // to About, not once per click.
            if (tab == _activeTab) return;
            _activeTab = tab;
            for (var i = 0; i < TabSlugs.Length; i++)
            {
                _tabButtons[i].EnableInClassList("settings-tab--active", i == tab);
                _tabPages[i].style.display = i == tab ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (tab == AboutTab) AboutOpened?.Invoke();
        }

        // Opens the choices below the button; the chosen one becomes the button's text.
        private void OpenChoices(Button button, IReadOnlyList<string> choices, Action<string> chosen)
        {
            var items = new List<PopupMenuItem>();
            foreach (var choice in choices)
            {
                items.Add(new PopupMenuItem
                {
                    Label = choice,
                    Selected = choice == button.text,
                    Chosen = () =>
                    {
                        // The button shows the new choice at once, before the presenter renders it
                        // back.
                        button.text = choice;
                        chosen(choice);
                    },
                });
            }
            var bounds = button.worldBound;
            _choiceMenu.Show(new Vector2(bounds.xMin, bounds.yMax), items);
        }

        // A whole-number slider built into the named host; moves snap to the nearest step.
        private StepperSliderElement AddStepSlider(string hostName, Action<int> changed)
        {
            var slider = new StepperSliderElement { StepOverride = 1f };
            slider.ValueChanged += value =>
            {
                // Example: a raw value of 2.6 rounds to 3, and the slider snaps to 3 without
                // firing again; Mathf.RoundToInt sends 2.5 to 2. The changed callback runs even
                // when the step has not changed, which is why the constructor's handlers compare
                // against the last known step.
                var step = Mathf.RoundToInt(value);
                slider.SetValueWithoutNotify(step);
                changed(step);
            };
            this.Q<VisualElement>(hostName).Add(slider);
            return slider;
        }

        private Toggle ExperimentalToggle(ExperimentalFeature feature)
        {
            if (_experimentalToggles.TryGetValue(feature, out var toggle)) return toggle;
            // The label is translated once, when the feature first appears in a render.
            toggle = new Toggle { label = _languageStore.Translate(DisplayName(feature)) };
            toggle.AddToClassList("settings-experimental-toggle");
            toggle.RegisterValueChangedCallback(evt => ExperimentalFeatureToggled?.Invoke(feature, evt.newValue));
            _experimentalList.Add(toggle);
            _experimentalToggles[feature] = toggle;
            return toggle;
        }

        /// <summary>
        /// A feature without a listed name falls back to its enum name.
        /// </summary>
        private static string DisplayName(ExperimentalFeature feature) => feature switch
        {
            ExperimentalFeature.HairSegmentation => Localizable.Text("Hair Segmentation"),
            ExperimentalFeature.VideoUploads => Localizable.Text("Video Uploads"),
            ExperimentalFeature.ModelUploads => Localizable.Text("Model Uploads"),
            _ => feature.ToString(),
        };

        private void ValidatePassword()
        {
            var password = _newPasswordField.value ?? string.Empty;
            // Valid means a non-empty current password, a new password that PasswordRules accepts,
            // and a confirmation equal to it. The button also needs no change in progress and an
            // online account.
            var valid = !string.IsNullOrEmpty(_currentPasswordField.value)
                && PasswordRules.IsAcceptable(password)
                && password == (_confirmPasswordField.value ?? string.Empty);
            _changePasswordButton.SetEnabled(valid && !_isPasswordBusy && !_isOffline);
        }
    }
}
