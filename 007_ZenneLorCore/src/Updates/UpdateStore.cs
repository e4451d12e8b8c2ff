using System;
using VelvoVo.ZenneLor.Contracts.Updates;

namespace VelvoVo.ZenneLor.Core.Updates;

/// <summary>
/// In-memory, never persisted — the same reasoning as
/// <see cref="Security.SecurityStatusStore"/>: this is a fact about the
/// network, and this copy's installed version, right now. Version and
/// launcher-management are fixed at construction; everything else moves as
/// <see cref="CheckForUpdateUseCase"/> and
/// <see cref="InstallUpdateUseCase"/> drive this copy through the lifecycle —
/// every move fires <see cref="Changed"/>, the same store-and-event shape as
/// <see cref="Security.SecurityStatusStore"/>.
/// </summary>
public sealed class UpdateStore
{
    public event Action Changed;

    public UpdateStore(string currentVersion, bool isLauncherManaged)
    {
        CurrentVersion      = currentVersion;
        IsLauncherManaged   = isLauncherManaged;
    }

    public string CurrentVersion      { get; }
    public bool   IsLauncherManaged   { get; }
    public UpdateStatus Status         { get; private set; }

    /// <summary>
    /// The newer release the last check found, or null when there is none —
    /// survives a failed download or a failed restart, so a retry doesn't
    /// need to re-check the network first.
    /// </summary>
    public AppReleaseDto LatestRelease { get; private set; }

    /// <summary>0..1 while <see cref="UpdateStatus.Downloading"/>.</summary>
    public float DownloadProgress      { get; private set; }

    /// <summary>
    /// A human-readable reason this store is in <see cref="UpdateStatus.CheckFailed"/>
    /// or <see cref="UpdateStatus.InstallFailed"/>. Null in every other status.
    /// </summary>
    public string Error                { get; private set; }

    /// <summary>
    /// True whenever a newer release is held in <see cref="LatestRelease"/>.
    /// </summary>
    public bool IsUpdateAvailable      => LatestRelease is not null;

    internal void SetChecking()
    {
        Set(UpdateStatus.Checking, release: null, progress: 0f, error: null);
    }

    internal void SetUpToDate()
    {
        Set(UpdateStatus.UpToDate, release: null, progress: 0f, error: null);
    }

    internal void SetCheckFailed(string error)
    {
        Set(UpdateStatus.CheckFailed, release: null, progress: 0f, error: error);
    }

    internal void SetAvailable(AppReleaseDto release)
    {
        Set(UpdateStatus.UpdateAvailable, release: release, progress: 0f, error: null);
    }

    internal void SetDownloading(float progress)
    {
        Set(UpdateStatus.Downloading, release: LatestRelease, progress: progress, error: null);
    }

    internal void SetRestarting()
    {
        Set(UpdateStatus.Restarting, release: LatestRelease, progress: 1f, error: null);
    }

    internal void SetInstallFailed(AppReleaseDto release, string error)
    {
        Set(UpdateStatus.InstallFailed, release: release, progress: 0f, error: error);
    }

    private void Set(UpdateStatus status, AppReleaseDto release, float progress, string error)
    {
        if (Status == status
            && ReferenceEquals(LatestRelease, release)
            && DownloadProgress == progress
            && Error == error)
        {
            return;
        }

        Status      = status;
        LatestRelease      = release;
        DownloadProgress   = progress;
        Error              = error;
        Changed?.Invoke();
    }
}
