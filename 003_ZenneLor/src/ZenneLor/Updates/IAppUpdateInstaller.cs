using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Updates;

/// <summary>
/// Getting an update onto this machine and putting it in place. Changes nothing
/// until the program decides to restart.
/// </summary>
public interface IAppUpdateInstaller
{
    /// <summary>Why this machine cannot be updated at all, or null when it can.</summary>
    string? CannotInstallReason { get; }

    /// <summary>
    /// Downloads and verifies, without putting anything in place. Reports how much of the
    /// transfer is done as it goes.
    /// </summary>
    Task<Result<PreparedUpdateDto>> PrepareAsync(AppReleaseDto release, Action<float>? onProgress);

    /// <summary>Puts what was prepared in place and starts a copy of the new version.</summary>
    Result<bool> RestartIntoUpdate(PreparedUpdateDto update);

    /// <summary>
    /// Why the last install failed, once - blank when the last start did not fail, or
    /// when something already asked.
    /// </summary>
    string TakeLastInstallFailure();
}
