/*
 * Resolves the account's bundle secret for a user id. GetAsync first reads the key store under a
 * name hashed from the id and asks the auth service only when that entry is missing or unusable;
 * it checks the reply and stores it before returning. Clear deletes the entry, so the next
 * GetAsync goes back to the server. BundleKeyProvider calls this pair to recover when a stored
 * secret no longer opens a grant.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Security
{
    /// <summary>
    /// The account's 32-byte bundle secret (base64 on the wire and at rest): read from the key store,
    /// else fetched with GET /v1/auth/account-secret and kept there under a name derived from the user id.
    /// </summary>
    public sealed class AccountSecretProvider : IAccountSecretProvider
    {
        private const string KeyPrefix = "zennelor_account_secret_";
        private const int SecretSize = 32;

        private readonly ISecureKeyStore _keyStore;
        private readonly IAuthService _authService;
        private readonly ILogger _logger;

        public AccountSecretProvider(ISecureKeyStore keyStore, IAuthService authService, ILogger logger)
        {
            _keyStore = keyStore;
            _authService = authService;
            _logger = logger;
        }

        /// <summary>
        /// Each success returns a newly decoded array, so a caller that zeroes it, as
        /// BundleKeyProvider does, leaves the stored base64 untouched.
        /// </summary>
        public async Task<Result<byte[]>> GetAsync(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return Result<byte[]>.Fail("No signed-in account to fetch the bundle secret for.");
            }

            string key = KeyFor(userId);
            // A stored value that is absent, not base64 or not SecretSize bytes counts as a miss,
            // so it is fetched again and overwritten.
            byte[] kept = Decode(_keyStore.Get(key));
            if (kept != null)
            {
                return Result<byte[]>.Ok(kept);
            }

            Result<AccountSecretDto> fetched = await _authService.GetAccountSecretAsync();
            if (!fetched.IsSuccess)
            {
                // StatusCode and ServerMessage are passed through so callers can tell an HTTP or
                // auth failure from a local one.
                return Result<byte[]>.Fail("Could not fetch the account secret: " + fetched.Error,
                    fetched.StatusCode, fetched.ServerMessage);
            }

            // A successful result with a null Value also ends up as null here and fails below,
            // before anything is stored.
            byte[] secret = Decode(fetched.Value?.account_secret);
            if (secret == null)
            {
                return Result<byte[]>.Fail("The server's account secret is not 32 bytes of base64.");
            }
            // The server's base64 string is stored as received; it has just decoded to SecretSize
            // bytes, so the next read passes Decode.
            if (!_keyStore.Set(key, fetched.Value.account_secret))
            {
                // A failed store is not an error: the secret is still returned, and the next call
                // fetches it again.
                _logger.LogWarning("[AccountSecretProvider] Could not keep the account secret; it will be fetched again.");
            }
            return Result<byte[]>.Ok(secret);
        }

        /// <summary>
        /// An empty id does nothing; otherwise the next GetAsync for this id misses and fetches
        /// from the server.
        /// </summary>
        public void Clear(string userId)
        {
            if (!string.IsNullOrEmpty(userId))
            {
                _keyStore.Delete(KeyFor(userId));
            }
        }

        // Key names allow letters, digits, '_' and '-' only, so the id is hashed.
        private static string KeyFor(string userId) =>
            KeyPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId)), 0, 8).ToLowerInvariant();

        /// <summary>
        /// Returns null for null or empty input, malformed base64, or any length but SecretSize:
        /// the 44-character encoding of 32 bytes passes, while a 24-character one (16 bytes) is
        /// rejected.
        /// </summary>
        private static byte[] Decode(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                return null;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                return bytes.Length == SecretSize ? bytes : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
