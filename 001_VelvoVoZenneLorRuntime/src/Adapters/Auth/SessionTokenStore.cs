/*
 * Keeps the session's access token, refresh token, refresh expiry and last-seen time in memory,
 * backed by an ISecureKeyStore under fixed keys. The constructor loads all four from the store,
 * then moves any tokens still held in PlayerPrefs into the store. Save and MarkSeen update the
 * fields first and then write through. A failed write is only logged, so the in-memory values
 * still serve this run but may not be there after a restart. Clear empties the fields, the store
 * and any PlayerPrefs copies.
 */
using System;
using System.Globalization;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;
using UnityEngine;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Auth
{
    public sealed class SessionTokenStore : ISessionTokenStore
    {
        /// <summary>
        /// These key names are used both in the secure store and for the PlayerPrefs lookups, but
        /// only the access and refresh keys are ever read from PlayerPrefs.
        /// </summary>
        private const string KeyAccess = "zennelor_access_token";
        private const string KeyRefresh = "zennelor_refresh_token";
        private const string KeyRefreshExpiresAt = "zennelor_refresh_expires_at";
        private const string KeyLastSeen = "zennelor_last_seen";

        private readonly ISecureKeyStore _secureKeyStore;
        private readonly ILogger _logger;

        private string _accessToken;
        private string _refreshToken;
        private DateTime? _refreshExpiresAtUtc;
        private DateTime? _lastSeenUtc;

        public SessionTokenStore(ISecureKeyStore secureKeyStore, ILogger logger)
        {
            _secureKeyStore = secureKeyStore;
            _logger = logger;

            _accessToken = _secureKeyStore.Get(KeyAccess);
            _refreshToken = _secureKeyStore.Get(KeyRefresh);
            _refreshExpiresAtUtc = ParseTime(_secureKeyStore.Get(KeyRefreshExpiresAt));
            _lastSeenUtc = ParseTime(_secureKeyStore.Get(KeyLastSeen));

            // Migration must run after the loads above, because it checks the refresh token that
            // was just read from the store.
            MigrateFromPlayerPrefs();
        }

        public string AccessToken => _accessToken;
        public string RefreshToken => _refreshToken;
        /// <summary>
        /// Only the refresh token counts here, so a stored access token on its own does not make
        /// HasToken true.
        /// </summary>
        public bool HasToken => !string.IsNullOrEmpty(_refreshToken);
        public DateTime? RefreshExpiresAtUtc => _refreshExpiresAtUtc;
        public DateTime? LastSeenUtc => _lastSeenUtc;

        public void Save(string accessToken, string refreshToken, DateTime? refreshExpiresAtUtc)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _refreshExpiresAtUtc = refreshExpiresAtUtc;

            if (!_secureKeyStore.Set(KeyAccess, accessToken))
            {
                _logger.LogWarning("[SessionTokenStore] Failed to persist access token; session will not survive restart.");
            }

            if (!_secureKeyStore.Set(KeyRefresh, refreshToken))
            {
                _logger.LogWarning("[SessionTokenStore] Failed to persist refresh token; session will not survive restart.");
            }

            // A null expiry deletes the stored entry, so an expiry from an earlier session is not
            // reloaded with the new tokens.
            if (refreshExpiresAtUtc.HasValue)
            {
                if (!_secureKeyStore.Set(KeyRefreshExpiresAt, FormatTime(refreshExpiresAtUtc.Value)))
                {
                    _logger.LogWarning("[SessionTokenStore] Failed to persist the refresh token expiry.");
                }
            }
            else
            {
                _secureKeyStore.Delete(KeyRefreshExpiresAt);
            }
        }

        public void MarkSeen(DateTime utc)
        {
            _lastSeenUtc = utc;
            if (!_secureKeyStore.Set(KeyLastSeen, FormatTime(utc)))
            {
                _logger.LogWarning("[SessionTokenStore] Failed to persist the last-seen time.");
            }
        }

        public void Clear()
        {
            _accessToken = null;
            _refreshToken = null;
            _refreshExpiresAtUtc = null;
            _lastSeenUtc = null;

            _secureKeyStore.Delete(KeyAccess);
            _secureKeyStore.Delete(KeyRefresh);
            _secureKeyStore.Delete(KeyRefreshExpiresAt);
            _secureKeyStore.Delete(KeyLastSeen);

            ClearPlayerPrefsTokens();
        }

        private static string FormatTime(DateTime utc)
        {
            // Local and Unspecified values are converted to UTC first, so the round-trip "o"
            // string always ends in Z and parses back as UTC.
            return utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        private static DateTime? ParseTime(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return null;
            }

            // RoundtripKind keeps the Z marker as a UTC kind. An unparsable entry returns null
            // instead of throwing, so corrupted data looks the same as a missing value.
            if (!DateTime.TryParse(
                stored,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
            {
                return null;
            }

            return parsed.ToUniversalTime();
        }

        private void MigrateFromPlayerPrefs()
        {
            // When the store already holds a refresh token, the store wins and any leftover
            // PlayerPrefs copies are simply deleted.
            if (!string.IsNullOrEmpty(_refreshToken))
            {
                ClearPlayerPrefsTokens();
                return;
            }

            var legacyAccess = PlayerPrefs.GetString(KeyAccess, null);
            var legacyRefresh = PlayerPrefs.GetString(KeyRefresh, null);
            // Without a legacy refresh token there is nothing to migrate, and a lone legacy access
            // token is left in PlayerPrefs.
            if (string.IsNullOrEmpty(legacyRefresh))
            {
                return;
            }

            _logger.Log("[SessionTokenStore] Migrating session tokens from PlayerPrefs to the OS keystore.");

            // The fields take the legacy values before the writes, so the session works this run
            // even if persisting fails. Legacy expiry and last-seen values are not carried over.
            _accessToken = legacyAccess;
            _refreshToken = legacyRefresh;
            var wroteAccess = _secureKeyStore.Set(KeyAccess, legacyAccess);
            var wroteRefresh = _secureKeyStore.Set(KeyRefresh, legacyRefresh);

            if (!wroteRefresh || !wroteAccess)
            {
                // The keystore write failed; leave the PlayerPrefs copy intact
                // so the session still restores next launch.
                _logger.LogWarning("[SessionTokenStore] Keystore write failed during migration; leaving PlayerPrefs tokens in place.");
                return;
            }

            // PlayerPrefs is cleared only after both keystore writes succeeded.
            ClearPlayerPrefsTokens();
        }

        private static void ClearPlayerPrefsTokens()
        {
            // Returning early when neither key exists avoids an unneeded PlayerPrefs.Save flush on
            // every construction.
            if (!PlayerPrefs.HasKey(KeyAccess) && !PlayerPrefs.HasKey(KeyRefresh))
            {
                return;
            }

            PlayerPrefs.DeleteKey(KeyAccess);
            PlayerPrefs.DeleteKey(KeyRefresh);
            PlayerPrefs.Save();
        }
    }
}
