using System;

namespace VelvoVo.ZenneLor.Contracts.Auth
{
    /// <summary>
    /// Holds the API access/refresh tokens for the current session.
    /// Contract only — no SDK dependency.
    /// </summary>
    public interface ISessionTokenStore
    {
        string AccessToken { get; }
        string RefreshToken { get; }
        bool HasToken { get; }

        /// When the refresh token expires, per the server (epoch → UTC). Null
        /// while unknown — callers treat null as "refresh allowed", since the
        /// server stays the authority.
        DateTime? RefreshExpiresAtUtc { get; }

        /// Last time the app was seen alive (UTC). Paired with
        /// RefreshExpiresAtUtc to decide when a token is checked; it never
        /// makes one valid — the server remains the authority.
        DateTime? LastSeenUtc { get; }

        void Save(string accessToken, string refreshToken, DateTime? refreshExpiresAtUtc);
        void MarkSeen(DateTime utc);
        void Clear();
    }
}
