/*
 * Downloads a bundle's bytes in two steps: it asks the download repository for a URL for the
 * bundle id, then hands that URL to the injected byte-fetching delegate. If the result fails with
 * status 403, it treats the URL as expired, logs a warning and repeats both steps once with a
 * freshly requested URL. Any other failure, including a second 403, is returned as is.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Licensing;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    public sealed class PresignedBundleFetcher
    {
        private const int PresignedUrlExpired = 403;

        private readonly IBundleDownloadRepository _downloads;
        private readonly System.Func<string, Task<Result<byte[]>>> _fetchBytes;
        private readonly ILogger _logger;

        public PresignedBundleFetcher(
            IBundleDownloadRepository downloads,
            System.Func<string, Task<Result<byte[]>>> fetchBytes,
            ILogger logger)
        {
            _downloads = downloads;
            _fetchBytes = fetchBytes;
            _logger = logger;
        }

        public async Task<Result<byte[]>> FetchAsync(string bundleId)
        {
            if (string.IsNullOrEmpty(bundleId))
            {
                return Result<byte[]>.Fail("A bundle id is required to fetch bundle bytes.");
            }

            var first = await AttemptAsync(bundleId);
            // Only 403 triggers the retry. A 403 from the URL request step also passes through as
            // StatusCode and likewise gets the single retry.
            if (first.IsSuccess || first.StatusCode != PresignedUrlExpired)
            {
                return first;
            }

            _logger.LogWarning("[BundleFetch] Presigned URL for '" + bundleId + "' was rejected as expired; re-requesting once.");
            return await AttemptAsync(bundleId);
        }

        private async Task<Result<byte[]>> AttemptAsync(string bundleId)
        {
            var url = await _downloads.GetDownloadUrlAsync(bundleId);
            if (!url.IsSuccess)
            {
                return Result<byte[]>.Fail(
                    "Could not obtain a download URL for '" + bundleId + "': " + url.Error,
                    url.StatusCode);
            }

            // A successful response with a null Value or a blank url becomes a failure that keeps
            // the response's status code.
            var target = url.Value?.url;
            if (string.IsNullOrWhiteSpace(target))
            {
                return Result<byte[]>.Fail(
                    "The download endpoint returned no URL for '" + bundleId + "'.", url.StatusCode);
            }

            // Each attempt requests a new URL before fetching, so the retry never reuses the
            // rejected one.
            return await _fetchBytes.Invoke(target);
        }
    }
}
