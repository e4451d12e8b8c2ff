using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Updates
{
    public interface IAppUpdateInstaller
    {
        /// <summary>Streams the release artifact to a temp location, verifying SHA-256 and
        /// byte size as it streams. Safe to abandon at any point — a partial download is
        /// just a temp file that never gets the final artifact name.</summary>
        Task<Result<PreparedUpdateDto>> PrepareAsync(
            AppReleaseDto release,
            Action<float> onProgress);
        /// <summary>
        /// Hands off to the platform updater and exits. On failure the caller should
        /// surface it and carry on running.
        /// One-shot per process.
        /// </summary>
        Result<bool> RestartIntoUpdate(PreparedUpdateDto update);

        /// <summary>Why this install can't update itself, or null when it can.</summary>
        string CannotInstallReason { get; }
        /// <summary>Why the last download failed — HTTP status, destination, or expected-vs-actual
        /// on checksum/size, or a generic download error — consumed once on read so a later
        /// success doesn't inherit it. Null when the last attempt didn't fail this way.</summary>
        string TakeLastInstallFailure();
    }
}
