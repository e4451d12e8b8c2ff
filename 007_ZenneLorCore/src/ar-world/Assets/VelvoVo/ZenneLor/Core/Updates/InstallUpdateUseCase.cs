using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Updates;

namespace VelvoVo.ZenneLor.Core.Updates
{
    /// <summary>
    /// Takes a copy that found an update, downloads that update, and restarts into it.
    ///
    /// Starts from <see cref="UpdateStatus.UpdateAvailable"/> and from <see cref="UpdateStatus.InstallFailed"/>,
    /// the latter so that "Try again" runs the same path as "Update".
    ///
    /// Reports back through the store at each step and records any failure there.
    /// </summary>
    public sealed class InstallUpdateUseCase
    {
        readonly IAppUpdateInstaller _installer;
        readonly UpdateStore _store;
        readonly ILogger _logger;

        public InstallUpdateUseCase(IAppUpdateInstaller installer, UpdateStore store, ILogger logger)
        {
            _installer = installer;
            _store = store;
            _logger = logger;
        }

        public async Task ExecuteAsync()
        {
            var release = _store.LatestRelease;
            if (release == null || _store.IsLauncherManaged || !CanInstallFrom(_store.Status)) return;

            var blocked = _installer.CannotInstallReason;
            if (blocked != null)
            {
                _store.SetInstallFailed(release, blocked);
                return;
            }

            _store.SetDownloading(0f);

            try
            {
                var prepared = await _installer.PrepareAsync(release, _store.SetDownloading);
                if (!prepared.IsSuccess)
                {
                    _logger.LogWarning($"[Updates] Version {release.version} wasn't installed: {prepared.Error}");
                    _store.SetInstallFailed(release, prepared.Error);
                    return;
                }

                _logger.Log($"[Updates] Version {release.version} is ready; restarting to install it.");
                _store.SetRestarting();

                // The store is set first, and a restart that never happens says so afterwards.
                var restarted = _installer.RestartIntoUpdate(prepared.Value);
                if (!restarted.IsSuccess)
                {
                    _logger.LogWarning($"[Updates] Couldn't restart into version {release.version}: {restarted.Error}");
                    _store.SetInstallFailed(release, restarted.Error);
                }
            }
            catch (System.Exception exception)
            {
                _logger.LogError($"[Updates] Installing version {release.version} threw: {exception}");
                _store.SetInstallFailed(release, "Something went wrong while updating. ZenneLor is unchanged.");
            }
        }

        static bool CanInstallFrom(UpdateStatus status)
        {
            // Not while a download or restart is already under way: a second download would race the
            // first over the same files.
            return status == UpdateStatus.UpdateAvailable || status == UpdateStatus.InstallFailed;
        }
    }
}
