using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Updates;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Updates;

/// <summary>
/// Asks the published release catalog for this platform's newest release and
/// records the outcome where any surface can react: a release newer than this
/// copy becomes <see cref="UpdateStatus.UpdateAvailable"/>; this copy already
/// at or past it is <see cref="UpdateStatus.UpToDate"/>; and an endpoint that
/// has nothing published for this platform (HTTP 404) is also "up to date" —
/// there is genuinely nothing newer on offer. A transport failure or a server
/// error is <see cref="UpdateStatus.CheckFailed"/>, and the app carries on.
///
/// Skipped outright on a launcher-managed build, where the launcher installed
/// this copy — a second updater has no business with it. Re-runnable: called
/// again from <see cref="UpdateStatus.NotChecked"/>,
/// <see cref="UpdateStatus.UpToDate"/>, or <see cref="UpdateStatus.CheckFailed"/>.
/// </summary>
public sealed class CheckForUpdateUseCase
{
    /// <summary>
    /// The HTTP status the endpoint returns when nothing has been published
    /// for this platform yet — treated here as "up to date," not a failure,
    /// so a brand-new install never looks broken.
    /// </summary>
    private const int NotFound = 404;

    private readonly IAppReleaseRepository       _releases;
    private readonly IAppUpdateInstaller        _installer;
    private readonly UpdateStore       _store;
    private readonly string            _platform;
    private readonly ILogger           _logger;

    public CheckForUpdateUseCase(
        IAppReleaseRepository releases,
        IAppUpdateInstaller installer,
        UpdateStore store,
        string platform,
        ILogger logger)
    {
        _releases  = releases;
        _installer = installer;
        _store     = store;
        _platform  = platform;
        _logger    = logger;
    }

    public async Task ExecuteAsync()
    {
        if (_store.IsLauncherManaged || !CanCheckFrom(_store.Status))
        {
            return;
        }

        _store.SetChecking();

        try
        {
            var result = await _releases.GetLatestAsync(_platform);

            if (!result.IsSuccess)
            {
                if (result.StatusCode is NotFound)
                {
                    // Nothing published for this platform yet — genuinely
                    // nothing newer on offer, not a failure to surface.
                    _store.SetUpToDate();
                }
                else
                {
                    _logger.LogWarning($"[Updates] Couldn't check for updates: {result.Error}");
                    _store.SetCheckFailed(Localizable.Text(
                        "Couldn't reach the ZenneLor servers to check for updates."));
                }

                return;
            }

            // The installer carries what the last install attempt found
            // wrong, if anything — a different fact from "a new release is out
            // there": a copy can be behind the catalog AND still unable to
            // install until something clears that leftover first.
            var lastFailure = _installer.TakeLastInstallFailure();

            var release = result.Value;
            if (!AppVersion.TryParse(_store.CurrentVersion, out _))
            {
                _logger.LogWarning(
                    $"[Updates] This copy's version '{_store.CurrentVersion}' isn't dotted numbers, so no release can count as newer.");
            }

            if (release is null || !AppVersion.IsNewer(release.version, _store.CurrentVersion))
            {
                _store.SetUpToDate();
                return;
            }

            _logger.Log(
                $"[Updates] Version {release.version} is available; this copy is {_store.CurrentVersion}.");

            if (lastFailure != null)
            {
                _store.SetInstallFailed(release, lastFailure);
                return;
            }

            _store.SetAvailable(release);
        }
        catch (Exception e)
        {
            _logger.LogError($"[Updates] Checking for updates threw: {e.Message}");
            _store.SetCheckFailed(Localizable.Text("Couldn't check for updates."));
        }
    }

    private static bool CanCheckFrom(UpdateStatus status) => status
        is UpdateStatus.NotChecked
        or UpdateStatus.UpToDate
        or UpdateStatus.CheckFailed;
}
