using System;
using VelvoVo.ZenneLor.Contracts.Updates;

namespace VelvoVo.ZenneLor.Core.Updates
{
    /// <summary>
    /// What this copy knows about updates, and how things stand right now.
    ///
    /// Written in one direction: the two use cases that do updates write through SetXxx, and readers
    /// subscribe to <see cref="Changed"/>.
    /// </summary>
    public sealed class UpdateStore
    {
        public event Action Changed;

        public UpdateStore(string currentVersion, bool isLauncherManaged)
        {
            CurrentVersion = currentVersion;
            IsLauncherManaged = isLauncherManaged;
        }

        /// <summary>This copy's own version.</summary>
        public string CurrentVersion { get; }

        /// <summary>True when a launcher owns updating this copy.</summary>
        public bool IsLauncherManaged { get; }

        public UpdateStatus Status { get; private set; }

        /// <summary>The release <see cref="Status"/> is about; null when there isn't one worth showing.</summary>
        public AppReleaseDto LatestRelease { get; private set; }

        public float DownloadProgress { get; private set; }

        public string Error { get; private set; }

        public bool IsUpdateAvailable => LatestRelease != null;

        internal void SetChecking()
        {
            Set(UpdateStatus.Checking, null, 0f, null);
        }

        internal void SetUpToDate()
        {
            Set(UpdateStatus.UpToDate, null, 0f, null);
        }

        internal void SetCheckFailed(string error)
        {
            Set(UpdateStatus.CheckFailed, null, 0f, error);
        }

        internal void SetAvailable(AppReleaseDto release)
        {
            Set(UpdateStatus.UpdateAvailable, release, 0f, null);
        }

        internal void SetDownloading(float progress)
        {
            Set(UpdateStatus.Downloading, LatestRelease, progress, null);
        }

        internal void SetRestarting()
        {
            Set(UpdateStatus.Restarting, LatestRelease, 1f, null);
        }

        internal void SetInstallFailed(AppReleaseDto release, string error)
        {
            Set(UpdateStatus.InstallFailed, release, 0f, error);
        }

        void Set(UpdateStatus status, AppReleaseDto release, float progress, string error)
        {
            // An identical write would repaint things that cannot have changed; the download reports
            // progress many times over.
            if (Status == status && (object)LatestRelease == (object)release
                && DownloadProgress == progress && Error == error)
            {
                return;
            }

            Status = status;
            LatestRelease = release;
            DownloadProgress = progress;
            Error = error;
            Changed?.Invoke();
        }
    }
}
