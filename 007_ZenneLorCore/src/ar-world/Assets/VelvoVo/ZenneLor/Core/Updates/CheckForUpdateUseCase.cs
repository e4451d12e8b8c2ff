using System.Net;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Updates;

namespace VelvoVo.ZenneLor.Core.Updates
{
    /// <summary>
    /// Asks the server whether a newer ZenneLor than this one exists, and records the answer.
    ///
    /// A copy the launcher manages is left alone. A failure recorded by the last install attempt wins
    /// over a plain "update available", so the user learns why the update did not land.
    /// </summary>
    public sealed class CheckForUpdateUseCase
    {
        const int NotFound = (int)HttpStatusCode.NotFound;

        readonly IAppReleaseRepository _releases;
        readonly IAppUpdateInstaller _installer;
        readonly UpdateStore _store;
        readonly string _platform;
        readonly ILogger _logger;

        public CheckForUpdateUseCase(
            IAppReleaseRepository releases,
            IAppUpdateInstaller installer,
            UpdateStore store,
            string platform,
            ILogger logger)
        {
            _releases = releases;
            _installer = installer;
            _store = store;
            _platform = platform;
            _logger = logger;
        }

        public async Task ExecuteAsync()
        {
            if (_store.IsLauncherManaged || !CanCheckFrom(_store.Status)) return;

            _store.SetChecking();

            try
            {
                Result<AppReleaseDto> result = await _releases.GetLatestAsync(_platform);

                if (!result.IsSuccess)
                {
                    // No release existing is not a failure: the server answers 404, and there is
                    // simply nothing to tell the user about.
                    if (result.StatusCode == NotFound)
                    {
                        _store.SetUpToDate();
                        return;
                    }

                    _logger.LogWarning($"[Updates] Couldn't check for updates: {result.Error}");
                    _store.SetCheckFailed("Couldn't reach the ZenneLor servers to check for updates.");
                    return;
                }

                var reason = _installer.TakeLastInstallFailure();
                var release = result.Value;

                if (!AppVersion.TryParse(_store.CurrentVersion, out _))
                {
                    // Say which version this copy thinks it is, because "no update found" from a copy
                    // whose version is unreadable would otherwise explain nothing.
                    _logger.LogWarning(
                        $"[Updates] This copy's version '{_store.CurrentVersion}' isn't dotted numbers, so no "
                        + "release can count as newer.");
                }

                if (release == null || !AppVersion.IsNewer(release.version, _store.CurrentVersion))
                {
                    _store.SetUpToDate();
                    return;
                }

                _logger.Log($"[Updates] Version {release.version} is available; this copy is {_store.CurrentVersion}.");

                if (reason != null)
                {
                    _store.SetInstallFailed(release, reason);
                    return;
                }

                _store.SetAvailable(release);
            }
            catch (System.Exception exception)
            {
                _logger.LogError($"[Updates] Checking for updates threw: {exception.Message}");
                _store.SetCheckFailed("Couldn't check for updates.");
            }
        }

        static bool CanCheckFrom(UpdateStatus status)
        {
            // Not while one is running, and not once a copy has committed to downloading or restarting.
            switch (status)
            {
                case UpdateStatus.NotChecked:
                case UpdateStatus.UpToDate:
                case UpdateStatus.CheckFailed:
                    return true;
                default:
                    return false;
            }
        }
    }
}
