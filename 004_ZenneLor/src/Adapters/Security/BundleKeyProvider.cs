/*
 * Converts between wrapped content keys and raw 32-byte keys, using an AES-GCM key derived per
 * bundle with HKDF. A grant is opened with the account secret of the user named by the access
 * token's subject, taken from IAccountSecretProvider. Keys cached on this device are wrapped and
 * opened with the device secret given to the constructor. Wrap and TryUnwrap share one layout and
 * DeriveKey, so a key from WrapCekForDeviceAsync opens through UnwrapDeviceCekAsync only with the
 * same bundle id and device secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Licensing;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Security
{
    /// <summary>
    /// Unwraps and wraps bundle content keys (CEKs, 32 bytes). The wrap, which the server follows for
    /// grants: AES-256-GCM, no associated data, under the key HKDF-SHA256(ikm = a 32-byte secret,
    /// no salt, info = UTF-8 "zennelor-bundle:" + bundle_id, 32 bytes); wrapped_cek =
    /// base64(12-byte nonce | 32-byte ciphertext | 16-byte tag). A grant (wrap_mode "account") is
    /// wrapped under the secret of the account the access token names; the local cache
    /// (wrap_mode "device") under this device's secret.
    /// </summary>
    public sealed class BundleKeyProvider : IBundleKeyProvider
    {
        private const string InfoPrefix = "zennelor-bundle:";
        private const int KeySize = 32;
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private readonly IAccountSecretProvider _accountSecrets;
        private readonly ISessionTokenStore _tokens;
        private readonly IJwtClaimsReader _claims;
        /// <summary>
        /// May be null; the two device methods then return a failure instead of throwing.
        /// </summary>
        private readonly byte[] _deviceSecret;
        private readonly ILogger _logger;

        public BundleKeyProvider(IAccountSecretProvider accountSecrets, ISessionTokenStore tokens,
            IJwtClaimsReader claims, byte[] deviceSecret, ILogger logger)
        {
            _accountSecrets = accountSecrets;
            _tokens = tokens;
            _claims = claims;
            _deviceSecret = deviceSecret;
            _logger = logger;
        }

        public async Task<Result<byte[]>> UnwrapGrantCekAsync(BundleGrantDto grant)
        {
            if (grant == null || string.IsNullOrEmpty(grant.bundle_id) || string.IsNullOrEmpty(grant.wrapped_cek))
            {
                return Result<byte[]>.Fail("The grant carries no bundle id or wrapped key.");
            }
            // Ordinal comparison, so "Account", "device" or a null mode are all refused before any
            // secret is fetched.
            if (!string.Equals(grant.wrap_mode, "account", StringComparison.Ordinal))
            {
                return Result<byte[]>.Fail($"A grant wrapped as '{grant.wrap_mode}' cannot be opened; only 'account' can.");
            }

            // Without an access token userId stays null, and GetAsync fails on the first pass, so
            // that failure is returned.
            string userId = string.IsNullOrEmpty(_tokens.AccessToken) ? null : _claims.ReadSubject(_tokens.AccessToken);
            // At most two passes: the first may use a stored secret; if that does not open the key
            // it is cleared, and the second pass fetches from the server.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                Result<byte[]> secret = await _accountSecrets.GetAsync(userId);
                if (!secret.IsSuccess)
                {
                    return Result<byte[]>.Fail(secret.Error, secret.StatusCode, secret.ServerMessage);
                }
                bool opened = TryUnwrap(secret.Value, grant.bundle_id, grant.wrapped_cek, out byte[] cek);
                // The secret is zeroed whether or not it opened the key; GetAsync hands out a
                // fresh array, so the store is unaffected.
                Array.Clear(secret.Value, 0, secret.Value.Length);
                if (opened)
                {
                    return Result<byte[]>.Ok(cek);
                }

                // A kept secret the server has since replaced: fetch it again, once.
                _accountSecrets.Clear(userId);
            }

            // Reached only when both secrets were obtained but neither authenticated the wrapped
            // key.
            _logger.LogWarning($"[BundleKeyProvider] The key of '{grant.bundle_id}' did not unwrap with this account's secret.");
            return Result<byte[]>.Fail($"The key of bundle '{grant.bundle_id}' did not unwrap with this account's secret.");
        }

        /// <summary>
        /// Completes synchronously. A random nonce is drawn on every call, so wrapping the same key
        /// twice gives different strings that both open.
        /// </summary>
        public Task<Result<string>> WrapCekForDeviceAsync(string bundleId, byte[] cek)
        {
            if (_deviceSecret == null || string.IsNullOrEmpty(bundleId) || cek == null || cek.Length != KeySize)
            {
                return Task.FromResult(Result<string>.Fail("No device secret, bundle id or 32-byte key to wrap."));
            }
            return Task.FromResult(Result<string>.Ok(Wrap(_deviceSecret, bundleId, cek)));
        }

        public Task<Result<byte[]>> UnwrapDeviceCekAsync(string bundleId, string wrappedCekBase64)
        {
            if (_deviceSecret == null)
            {
                return Task.FromResult(Result<byte[]>.Fail("This device's secret is unavailable; the cached bundle cannot be opened."));
            }
            // A null bundle id derives from the bare prefix, so a key wrapped under a real id will
            // not open with it; a null wrapped string fails the length check.
            return Task.FromResult(TryUnwrap(_deviceSecret, bundleId ?? "", wrappedCekBase64, out byte[] cek)
                ? Result<byte[]>.Ok(cek)
                : Result<byte[]>.Fail($"The cached key of bundle '{bundleId}' is damaged or was wrapped on another device."));
        }

        /// <summary>
        /// Layout: nonce at bytes 0–11, ciphertext 12–43, tag 44–59; 60 bytes, which is 80 base64
        /// characters.
        /// </summary>
        private static string Wrap(byte[] secret, string bundleId, byte[] cek)
        {
            byte[] key = DeriveKey(secret, bundleId);
            var wrapped = new byte[NonceSize + KeySize + TagSize];
            // DeriveKey gives the same key for a secret and bundle id every time, so the random
            // nonce is what keeps GCM nonces from repeating under that key.
            RandomNumberGenerator.Fill(wrapped.AsSpan(0, NonceSize));
            using (var gcm = new AesGcm(key, TagSize))
            {
                gcm.Encrypt(wrapped.AsSpan(0, NonceSize), cek, wrapped.AsSpan(NonceSize, KeySize),
                    wrapped.AsSpan(NonceSize + KeySize));
            }
            Array.Clear(key, 0, key.Length);
            return Convert.ToBase64String(wrapped);
        }

        /// <summary>
        /// Returns false, leaving cek null, on malformed base64, a length other than 60 bytes, or a
        /// tag that fails because the secret, bundle id or bytes differ.
        /// </summary>
        private static bool TryUnwrap(byte[] secret, string bundleId, string wrappedBase64, out byte[] cek)
        {
            cek = null;
            byte[] wrapped;
            try
            {
                wrapped = Convert.FromBase64String(wrappedBase64 ?? "");
            }
            catch (FormatException)
            {
                return false;
            }
            if (wrapped.Length != NonceSize + KeySize + TagSize)
            {
                return false;
            }

            byte[] key = DeriveKey(secret, bundleId);
            var opened = new byte[KeySize];
            try
            {
                using (var gcm = new AesGcm(key, TagSize))
                {
                    gcm.Decrypt(wrapped.AsSpan(0, NonceSize), wrapped.AsSpan(NonceSize, KeySize),
                        wrapped.AsSpan(NonceSize + KeySize), opened);
                }
            }
            catch (CryptographicException)
            {
                // AesGcm throws CryptographicException when the tag does not match; that is the
                // normal wrong-key outcome here.
                return false;
            }
            finally
            {
                // Runs on success and on tag failure alike, so the derived key is zeroed either
                // way.
                Array.Clear(key, 0, key.Length);
            }
            cek = opened;
            return true;
        }

        /// <summary>
        /// No salt; the info string binds the key to the bundle id, so a key wrapped for one bundle
        /// does not open as another.
        /// </summary>
        private static byte[] DeriveKey(byte[] secret, string bundleId) =>
            HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, KeySize, null, Encoding.UTF8.GetBytes(InfoPrefix + bundleId));
    }
}
