using System;
using System.Globalization;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Auth
{
    /// <summary>
    /// Persiste la sesión en el keystore del SO, vía
    /// <see cref="ISecureKeyStore"/>. El logout borra cada clave del
    /// almacén y limpia también la copia en memoria.
    /// </summary>
    public sealed class SessionTokenStore : ISessionTokenStore
    {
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

            MigrateFromPlayerPrefs();
        }

        public string AccessToken => _accessToken;
        public string RefreshToken => _refreshToken;
        public bool HasToken => !string.IsNullOrEmpty(_refreshToken);
        public DateTime? RefreshExpiresAtUtc => _refreshExpiresAtUtc;
        public DateTime? LastSeenUtc => _lastSeenUtc;

        public void Save(string accessToken, string refreshToken, DateTime? refreshExpiresAtUtc)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _refreshExpiresAtUtc = refreshExpiresAtUtc;

            if (!_secureKeyStore.Set(KeyAccess, accessToken))
                _logger.LogWarning("[SessionTokenStore] Failed to persist access token; session will not survive restart.");

            if (!_secureKeyStore.Set(KeyRefresh, refreshToken))
                _logger.LogWarning("[SessionTokenStore] Failed to persist refresh token; session will not survive restart.");

            if (!refreshExpiresAtUtc.HasValue)
            {
                _secureKeyStore.Delete(KeyRefreshExpiresAt);
                return;
            }

            if (!_secureKeyStore.Set(KeyRefreshExpiresAt, FormatTime(refreshExpiresAtUtc.Value)))
                _logger.LogWarning("[SessionTokenStore] Failed to persist the refresh token expiry.");
        }

        public void MarkSeen(DateTime utc)
        {
            _lastSeenUtc = utc;

            if (!_secureKeyStore.Set(KeyLastSeen, FormatTime(utc)))
                _logger.LogWarning("[SessionTokenStore] Failed to persist the last-seen time.");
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
            // Round-trip format so the value survives however the keystore
            // backend encodes it.
            return utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        private static DateTime? ParseTime(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return null;
            return DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToUniversalTime()
                : (DateTime?)null;
        }

        /// <summary>
        /// One-way move of the tokens from their pre-keystore home in
        /// PlayerPrefs (plain text). The old copy is deleted only after the
        /// keystore write is confirmed. The last-seen clock is NOT migrated
        /// — the inactivity window starts fresh.
        /// </summary>
        private void MigrateFromPlayerPrefs()
        {
            // Once the keystore holds a session, whatever still sits in
            // PlayerPrefs from an older build is cleared.
            if (!string.IsNullOrEmpty(_refreshToken))
            {
                ClearPlayerPrefsTokens();
                return;
            }

            var legacyAccess = PlayerPrefs.GetString(KeyAccess, null);
            var legacyRefresh = PlayerPrefs.GetString(KeyRefresh, null);
            if (string.IsNullOrEmpty(legacyRefresh)) return;

            _logger.Log("[SessionTokenStore] Migrating session tokens from PlayerPrefs to the OS keystore.");

            // The migrated pair is adopted into memory even when the
            // keystore is unavailable, so a keystore outage does not log
            // the user out.
            _accessToken = legacyAccess;
            _refreshToken = legacyRefresh;

            var accessStored = _secureKeyStore.Set(KeyAccess, legacyAccess);
            if (!_secureKeyStore.Set(KeyRefresh, legacyRefresh) || !accessStored)
            {
                _logger.LogWarning("[SessionTokenStore] Keystore write failed during migration; leaving PlayerPrefs tokens in place.");
                return;
            }

            ClearPlayerPrefsTokens();
        }

        private static void ClearPlayerPrefsTokens()
        {
            if (!PlayerPrefs.HasKey(KeyAccess) && !PlayerPrefs.HasKey(KeyRefresh)) return;

            PlayerPrefs.DeleteKey(KeyAccess);
            PlayerPrefs.DeleteKey(KeyRefresh);
            PlayerPrefs.Save();
        }
    }
}
