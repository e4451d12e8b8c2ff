/*
 * Holds the view models that the settings presenter builds and passes to its view: one for the
 * main form, one for the account section and one for the About tab. All properties are init-only,
 * so every change is rendered by building a new instance.
 */
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.UI.Screens.Settings
{
    /// <summary>
    /// AvailableCameras receives the presenter's own choices list by reference, not a copy.
    /// </summary>
    public sealed class SettingsViewState
    {
        public List<string> AvailableLanguages { get; init; }

        public string SelectedLanguage { get; init; }

        public List<string> AvailableCameras { get; init; }

        public string SelectedCamera { get; init; }

        public float SmoothingFactor { get; init; }

        public float BodyMaterialThreshold { get; init; }

        public string PasswordFeedback { get; init; }

        public bool IsPasswordBusy { get; init; }

        public bool PasswordChangeSucceeded { get; init; }

        public bool IsAdmin { get; init; }

        public bool EditModeEnabled { get; init; }
    }

    public sealed class SettingsAccountViewState
    {
        public string Email { get; init; } = string.Empty;

        public bool IsOffline { get; init; }
    }

    public sealed class SettingsAboutViewState
    {
        public string VersionText { get; init; } = string.Empty;

        public string StatusText { get; init; } = string.Empty;

        public bool StatusIsError { get; init; }

        public bool ShowUpdateButton { get; init; }

        public bool UpdateButtonEnabled { get; init; }

        /// <summary>
        /// Unset About fields keep these defaults: the button is hidden and labelled "Update". Only
        /// the UpdateReady state overrides the label.
        /// </summary>
        public string UpdateButtonText { get; init; } = "Update";
    }
}
