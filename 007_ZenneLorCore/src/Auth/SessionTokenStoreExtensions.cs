using System;
using VelvoVo.ZenneLor.Contracts.Auth;

namespace VelvoVo.ZenneLor.Core.Auth;

internal static class SessionTokenStoreExtensions
{
    /// <summary>
    /// Stores a pair the service has just issued, with the refresh lifetime it states.
    ///
    /// <c>LoginResponseDto.refresh_token_expiry</c> is how long the issued refresh token lives,
    /// in minutes. When it is absent or not positive, the expiry is stored as unknown rather
    /// than guessed.
    /// </summary>
    public static void SaveIssued(this ISessionTokenStore store, LoginResponseDto tokens, DateTime nowUtc)
    {
        DateTime? refreshExpiresAtUtc = tokens.refresh_token_expiry > 0
            ? nowUtc.AddMinutes(tokens.refresh_token_expiry)
            : null;

        store.Save(tokens.access_token, tokens.refresh_token, refreshExpiresAtUtc);
        store.MarkSeen(nowUtc);
    }

    /// <summary>True when a response carries a usable access/refresh-token pair. A 200 can still
    /// lack one.</summary>
    public static bool CarriesTokens(this LoginResponseDto? tokens) =>
        tokens is not null && !string.IsNullOrEmpty(tokens.access_token) && !string.IsNullOrEmpty(tokens.refresh_token);
}
