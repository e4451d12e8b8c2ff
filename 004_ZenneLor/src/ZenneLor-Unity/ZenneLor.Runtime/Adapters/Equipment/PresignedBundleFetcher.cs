using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Licensing;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    /// <summary>
    /// Turns a bundle id into the (still-encrypted) downloaded bytes: asks
    /// <see cref="IBundleDownloadRepository"/> for a presigned URL, then fetches the bytes
    /// through the host-injected fetch delegate.
    ///
    /// <para>Only understands URL + bytes; it knows nothing about grants or keys.</para>
    /// </summary>
    public sealed class PresignedBundleFetcher
    {
        /// <summary>Status the Download API uses for an expired presigned URL.</summary>
        private const int PresignedUrlExpired = 403;

        private readonly IBundleDownloadRepository _downloads;
        private readonly Func<string, Task<Result<byte[]>>> _fetchBytes;
        private readonly ILogger _logger;

        public PresignedBundleFetcher(
            IBundleDownloadRepository downloads,
            Func<string, Task<Result<byte[]>>> fetchBytes,
            ILogger logger)
        {
            _downloads = downloads;
            _fetchBytes = fetchBytes;
            _logger = logger;
        }

        /// <summary>
        /// Resolves the presigned URL for <paramref name="bundleId"/> and downloads its
        /// bytes. On a 403 (expired URL) it re-requests a fresh URL exactly once and retries;
        /// any other failure is returned as-is on the first attempt.
        /// </summary>
        public async Task<Result<byte[]>> FetchAsync(string bundleId)
        {
            if (string.IsNullOrEmpty(bundleId))
                return Result<byte[]>.Fail("A bundle id is required to fetch bundle bytes.");

            Result<byte[]> first = await AttemptAsync(bundleId);
            if (first.IsSuccess || first.StatusCode != PresignedUrlExpired)
                return first;

            _logger.LogWarning(
                $"[BundleFetch] Presigned URL for '{bundleId}' was rejected as expired; re-requesting once.");

            return await AttemptAsync(bundleId);
        }

        private async Task<Result<byte[]>> AttemptAsync(string bundleId)
        {
            Result<BundleDownloadDto> url = await _downloads.GetDownloadUrlAsync(bundleId);
            if (!url.IsSuccess)
            {
                return Result<byte[]>.Fail(
                    $"Could not obtain a download URL for '{bundleId}': {url.Error}", url.StatusCode);
            }

            string presignedUrl = url.Value?.url;
            if (string.IsNullOrWhiteSpace(presignedUrl))
            {
                return Result<byte[]>.Fail(
                    $"The download endpoint returned no URL for '{bundleId}'.", url.StatusCode);
            }

            return await _fetchBytes(presignedUrl);
        }
    }
}
