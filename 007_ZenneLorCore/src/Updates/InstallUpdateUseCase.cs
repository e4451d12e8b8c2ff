using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Updates;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Updates;

/// <summary>
/// The non-launcher-managed install path, both steps: downloads the offered
/// release and prepares it via the platform installer — and, only when that
/// preparation reports success, relaunches the app into the update.
///
/// Everything here is a platform concern delegated to
/// <see cref="IAppUpdateInstaller"/> except recording the outcome in the same
/// <see cref="UpdateStore"/> the check already fed.
/// </summary>
public sealed class InstallUpdateUseCase
{
    private readonly IAppUpdateInstaller installer;
    private readonly UpdateStore store;
    private readonly ILogger             logger;

    public InstallUpdateUseCase(
        IAppUpdateInstaller installer,
        UpdateStore store,
        ILogger logger)
    {
        this.installer = installer;
        this.store = store;
        this.logger          = logger;
    }

    public async Task ExecuteAsync()
    {
        var release = store.LatestRelease;
        if (release is null || store.IsLauncherManaged || !CanInstallFrom(store.Status))
        {
            return;
        }

        // The installer reports why this copy can't install right now, if
        // anything — surfaced as a failure before any download starts.
        var unableToInstall = installer.CannotInstallReason;
        if (unableToInstall != null)
        {
            store.SetInstallFailed(release, unableToInstall);
            return;
        }

        store.SetDownloading(0f);

        try
        {
            var prepared = await installer.PrepareAsync(release, store.SetDownloading);
            if (!prepared.IsSuccess)
            {
                logger.LogWarning($"[Updates] Version {release.version} wasn't installed: {prepared.Error}");
                store.SetInstallFailed(release, prepared.Error);
                return;
            }

            logger.Log($"[Updates] Version {release.version} is ready; restarting to install it.");
            store.SetRestarting();

            var relaunched = installer.RestartIntoUpdate(prepared.Value);
            if (!relaunched.IsSuccess)
            {
                logger.LogWarning($"[Updates] Couldn't restart into version {release.version}: {relaunched.Error}");
                store.SetInstallFailed(release, relaunched.Error);
            }
        }
        catch (Exception e)
        {
            logger.LogError($"[Updates] Installing version {release.version} threw: {e}");
            store.SetInstallFailed(release, Localizable.Text(
                "Something went wrong while updating. ZenneLor is unchanged."));
        }
    }

    private static bool CanInstallFrom(UpdateStatus status) => status
        is UpdateStatus.UpdateAvailable
        or UpdateStatus.InstallFailed;
}
