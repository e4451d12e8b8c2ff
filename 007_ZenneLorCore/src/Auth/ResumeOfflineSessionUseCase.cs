using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Opens the main shell from the cached identity when no refresh is possible (scenario doc §8.3),
/// for as long as the stored refresh token has not expired.
/// </summary>
/// <remarks>
/// No network is touched here, by design; the fallback must work with the device offline, which is
/// the entire point of it.
///
/// The refresh token's own expiry is what closes the window: past it, nothing in hand can answer.
/// The stored expiry is used first, with the refresh token's <c>exp</c> claim as the fallback;
/// when neither is known, the session is signed out.
/// </remarks>
public sealed class ResumeOfflineSessionUseCase
{
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly SessionStore _sessionStore;
    private readonly IJwtClaimsReader _claimsReader;
    private readonly IClock _clock;
    private readonly ILogger _logger;

    public ResumeOfflineSessionUseCase(
        ISessionTokenStore sessionTokenStore,
        SessionStore sessionStore,
        IJwtClaimsReader claimsReader,
        IClock clock,
        ILogger logger)
    {
        _sessionTokenStore = sessionTokenStore;
        _sessionStore = sessionStore;
        _claimsReader = claimsReader;
        _clock = clock;
        _logger = logger;
    }

    /// <returns>Whether the main shell may open on the cached identity.</returns>
    /// <remarks>
    /// Returns <c>false</c> without touching anything when no tokens are stored, so a caller can
    /// always fall back here unconditionally for an "any reason" launch (§23.2).
    /// </remarks>
    public bool Execute()
    {
        if (!_sessionTokenStore.HasToken)
            return false;

        var accessToken = _sessionTokenStore.AccessToken;
        if (string.IsNullOrEmpty(_claimsReader.ReadSubject(accessToken)))
        {
            _logger.LogWarning(
                "Offline sign-in unavailable: the stored access token has no user id.");
            _sessionStore.SetLoggedOut(SignOutReason.OfflineTooLong);
            return false;
        }

        // The stored refresh expiry, with the refresh token's own exp claim as the fallback.
        DateTime? tokenExpiry = _sessionTokenStore.RefreshExpiresAtUtc
                                ?? _claimsReader.ReadExpiry(_sessionTokenStore.RefreshToken);
        if (tokenExpiry is not { } refreshExpiry)
        {
            _logger.LogWarning(
                "Offline sign-in unavailable: no expiry is known for the stored session.");
            _sessionStore.SetLoggedOut(SignOutReason.OfflineTooLong);
            return false;
        }

        var now = EffectiveNow();
        if (now >= refreshExpiry)
        {
            _logger.LogWarning(
                $"Offline window closed at {refreshExpiry:u}; the server must be reached to continue.");
            _sessionStore.SetLoggedOut(SignOutReason.OfflineTooLong);
            return false;
        }

        // A successful offline sign-in counts as a use of the application; the last-seen time
        // only moves forward.
        _sessionTokenStore.MarkSeen(now);

        _sessionStore.SetOffline(SessionClaims.Read(_claimsReader, accessToken), refreshExpiry);
        _logger.Log($"Signed in offline until {refreshExpiry:u}.");
        return true;
    }

    /// <remarks>
    /// The later of the wall clock and the last time the session was seen, so winding the device
    /// clock back cannot reopen a window that has already closed.
    /// </remarks>
    private DateTime EffectiveNow()
    {
        var wallNow = _clock.UtcNow;
        var lastSeen = _sessionTokenStore.LastSeenUtc;
        return lastSeen is { } seen && seen > wallNow ? seen : wallNow;
    }
}
