/*
 * Stores a login reply's tokens with an expiry counted from the given time, stamps the store as
 * seen at that same time, and checks whether a reply holds both tokens.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Auth;

namespace VelvoVo.ZenneLor.Core.Auth
{
    /// <summary>
    /// issueした時点を起値にした期限で保存し、起動の確認ではなく実際にアクセスした時刻で timestamp を打つ。
    /// </summary>
    internal static class SessionTokenStoreExtensions
    {
        public static void SaveIssued(this ISessionTokenStore store, LoginResponseDto tokens, DateTime nowUtc)
        {
            DateTime? expiresAtUtc = null;
            // refresh_token_expiry is read as minutes. For example, 60 at 10:00 UTC gives 11:00
            // UTC, while zero or a negative value saves a null expiry.
            if (tokens.refresh_token_expiry > 0)
            {
                expiresAtUtc = nowUtc.AddMinutes(tokens.refresh_token_expiry);
            }

            store.Save(tokens.access_token, tokens.refresh_token, expiresAtUtc);
            store.MarkSeen(nowUtc);
        }

        /// <summary>
        /// Whether a reply carries both tokens of a session.
        /// </summary>
        public static bool CarriesTokens(this LoginResponseDto tokens)
        {
            // A null reply or an empty or null token in either field gives false.
            return tokens != null
                && !string.IsNullOrEmpty(tokens.access_token)
                && !string.IsNullOrEmpty(tokens.refresh_token);
        }
    }
}
