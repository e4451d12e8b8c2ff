using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Licensing;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;
using VelvoVo.ZenneLor.Runtime.Adapters.Security;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    /// <summary>
    /// Client side of the encrypted bundle flow. Composes the grant repository, the key
    /// provider (<see cref="IBundleKeyProvider"/>) and <see cref="PresignedBundleFetcher"/>
    /// to turn one granted bundle id into LOCAL PLAINTEXT BYTES — nothing else.
    ///
    /// <para>This class is UNITY-FREE: no MonoBehaviour, no AssetBundle API.</para>
    /// </summary>
    public sealed class EncryptedBundleLoader
    {
        private readonly IBundleGrantRepository _grants;
        private readonly IBundleKeyProvider _keys;
        private readonly PresignedBundleFetcher _fetcher;
        private readonly ILogger _logger;

        public EncryptedBundleLoader(
            IBundleGrantRepository grants,
            IBundleKeyProvider keys,
            PresignedBundleFetcher fetcher,
            ILogger logger)
        {
            _grants = grants;
            _keys = keys;
            _fetcher = fetcher;
            _logger = logger;
        }

        /// <summary>Status the grant endpoint reports when a bundle is simply not
        /// encrypted, so that it can be told apart from "no grant" without parsing bodies.
        /// Any other failure status still falls through to failure.</summary>
        private const int NotEncrypted = 409;

        /// <summary>
        /// Downloads, decrypts and VERIFIES one bundle. The returned plaintext is what the
        /// caller should cache verbatim and feed to a format adapter.
        /// <para>When the server reports that the bundle is not encrypted (distinguished by
        /// status code, not by parsing the body) the Result is a success with
        /// <see cref="EncryptedBundleDownload.ServerSaysNotEncrypted"/> set and nothing
        /// else — the caller then takes the plaintext path.</para>
        /// </summary>
        public async Task<Result<EncryptedBundleDownload>> DownloadAsync(string bundleId)
        {
            if (string.IsNullOrEmpty(bundleId))
                return Result<EncryptedBundleDownload>.Fail("A bundle id is required.");

            // 1. Grant -> wrapped CEK + hash. A 409 is not a failure: the bundle is
            //    plaintext and must keep loading through the plaintext path.
            Result<BundleGrantDto> grant = await _grants.GetGrantAsync(bundleId);
            if (!grant.IsSuccess)
            {
                if (grant.StatusCode == NotEncrypted)
                {
                    _logger.Log(
                        $"[EncryptedBundle] '{bundleId}' is not encrypted server-side; " +
                        "falling back to the plaintext path.");
                    return Result<EncryptedBundleDownload>.Ok(
                        new EncryptedBundleDownload { ServerSaysNotEncrypted = true });
                }

                return Result<EncryptedBundleDownload>.Fail(
                    $"No grant for '{bundleId}': {grant.Error}", grant.StatusCode);
            }

            // 2. Wrapped CEK -> CEK.
            Result<byte[]> cek = await _keys.UnwrapGrantCekAsync(grant.Value);
            if (!cek.IsSuccess)
                return Result<EncryptedBundleDownload>.Fail(cek.Error, cek.StatusCode);

            try
            {
                // 3. Download the encrypted object and open it with the granted key.
                Result<byte[]> raw = await _fetcher.FetchAsync(bundleId);
                if (!raw.IsSuccess)
                    return Result<EncryptedBundleDownload>.Fail(raw.Error, raw.StatusCode);

                if (!FaesabFormat.TryOpenWireObject(cek.Value, raw.Value, out byte[] plaintext))
                {
                    return Result<EncryptedBundleDownload>.Fail(
                        $"The downloaded object for '{bundleId}' did not open with the granted key.");
                }

                // 4. Content-hash verification against the grant before the plaintext goes
                //    anywhere near a loader. Without this, a tampered bundle that still
                //    decrypts would be rendered.
                string expected = grant.Value.content_hash;
                if (!string.IsNullOrEmpty(expected) && !HashMatches(plaintext, expected))
                {
                    return Result<EncryptedBundleDownload>.Fail(
                        $"Bundle '{bundleId}' decrypted but its content hash does not match the grant.");
                }

                // 5. The local container is sealed under THIS device's key so later
                //    opens need no network. Cache policy stays with the caller.
                Result<string> deviceWrap = await _keys.WrapCekForDeviceAsync(bundleId, cek.Value);
                if (!deviceWrap.IsSuccess)
                {
                    _logger.LogWarning(
                        $"[EncryptedBundle] Could not wrap '{bundleId}' for this device; " +
                        "it will not be cached. " + deviceWrap.Error);
                    return Result<EncryptedBundleDownload>.Ok(
                        new EncryptedBundleDownload { Plaintext = plaintext });
                }

                var cacheHeader = new FaesabHeader
                {
                    bundle_id = bundleId,
                    content_hash = expected,
                    wrap_mode = "device",
                    wrapped_cek = deviceWrap.Value,
                };
                byte[] container = FaesabFormat.WriteContainer(cacheHeader, cek.Value, plaintext);

                return Result<EncryptedBundleDownload>.Ok(
                    new EncryptedBundleDownload { Plaintext = plaintext, Container = container });
            }
            finally
            {
                Array.Clear(cek.Value, 0, cek.Value.Length);
            }
        }

        /// <summary>
        /// Opens a cached container with the DEVICE-wrapped CEK (no network, no grant).
        /// The returned plaintext is the same byte stream <see cref="DownloadAsync"/>
        /// hands back.
        /// </summary>
        public async Task<Result<byte[]>> OpenContainerAsync(byte[] containerBytes)
        {
            if (!FaesabFormat.TryReadHeader(containerBytes, out FaesabHeader header, out byte[] aad, out byte[] body))
                return Result<byte[]>.Fail("The cached container is malformed.");

            if (!string.Equals(header.wrap_mode, "device", StringComparison.Ordinal))
            {
                return Result<byte[]>.Fail(
                    $"The cached container has wrap_mode '{header.wrap_mode}'; only 'device' can be opened here.");
            }

            Result<byte[]> cek = await _keys.UnwrapDeviceCekAsync(header.bundle_id, header.wrapped_cek);
            if (!cek.IsSuccess)
                return Result<byte[]>.Fail(cek.Error, cek.StatusCode);

            try
            {
                if (!FaesabFormat.TryOpenBody(cek.Value, body, aad, out byte[] plaintext))
                    return Result<byte[]>.Fail("The cached container did not authenticate.");
                return Result<byte[]>.Ok(plaintext);
            }
            finally
            {
                Array.Clear(cek.Value, 0, cek.Value.Length);
            }
        }

        /// <summary>
        /// Re-wraps a device-wrapped container under THIS device's key, using the bundle's
        /// grant (one request) but no bundle download. Fails — leaving the old container
        /// untouched — when no grant exists or the container does not authenticate.
        /// </summary>
        public async Task<Result<byte[]>> RebindContainerAsync(byte[] containerBytes)
        {
            if (!FaesabFormat.TryReadHeader(containerBytes, out FaesabHeader header, out _, out _))
                return Result<byte[]>.Fail("The container to rebind is malformed.");

            if (string.IsNullOrEmpty(header.bundle_id))
                return Result<byte[]>.Fail("The container to rebind carries no bundle id.");

            if (!string.Equals(header.wrap_mode, "device", StringComparison.Ordinal))
            {
                return Result<byte[]>.Fail(
                    $"Cannot rebind a container with wrap_mode '{header.wrap_mode}'.");
            }

            Result<BundleGrantDto> grant = await _grants.GetGrantAsync(header.bundle_id);
            if (!grant.IsSuccess)
            {
                return Result<byte[]>.Fail(
                    $"No grant to rebind '{header.bundle_id}': {grant.Error}", grant.StatusCode);
            }

            Result<byte[]> cek = await _keys.UnwrapGrantCekAsync(grant.Value);
            if (!cek.IsSuccess)
                return Result<byte[]>.Fail(cek.Error, cek.StatusCode);

            try
            {
                Result<string> deviceWrap = await _keys.WrapCekForDeviceAsync(header.bundle_id, cek.Value);
                if (!deviceWrap.IsSuccess)
                    return Result<byte[]>.Fail(deviceWrap.Error, deviceWrap.StatusCode);

                var newHeader = new FaesabHeader
                {
                    bundle_id = header.bundle_id,
                    content_hash = header.content_hash,
                    wrap_mode = "device",
                    wrapped_cek = deviceWrap.Value,
                };
                if (!FaesabFormat.TryRewriteHeader(containerBytes, newHeader, cek.Value, out byte[] rebound))
                {
                    return Result<byte[]>.Fail(
                        $"The container for '{header.bundle_id}' did not authenticate; refusing to rebind it.");
                }

                return Result<byte[]>.Ok(rebound);
            }
            finally
            {
                Array.Clear(cek.Value, 0, cek.Value.Length);
            }
        }

        private static bool HashMatches(byte[] plaintext, string expectedHex)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(plaintext);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return string.Equals(sb.ToString(), expectedHex, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// What <see cref="DownloadAsync"/> hands back. <see cref="Plaintext"/> is what
        /// gets cached and loaded. <see cref="Container"/> is that same plaintext sealed
        /// under THIS device's key — the ready-to-write bytes for a caller that caches
        /// encrypted at rest instead; <c>null</c> when this device cannot wrap.
        /// </summary>
        public sealed class EncryptedBundleDownload
        {
            public byte[] Plaintext { get; set; }
            public byte[] Container { get; set; }

            /// <summary>True when the server reported that the requested bundle is not
            /// encrypted: nothing was downloaded or opened, and the caller must take the
            /// plaintext path.</summary>
            public bool ServerSaysNotEncrypted { get; set; }
        }
    }
}
