using System;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Opens an offline session from the tokens already on the device, for when the server cannot be
/// reached. The session lasts until the refresh token's expiry.
///
/// The access token's signature is not verified: there is nothing to verify it against offline.
/// </summary>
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

    /// <summary>False when there is nothing to resume from, the stored token names no user, or the
    /// stored session is past its offline window; the caller must then send the person to sign in.</summary>
    public bool Execute()
    {
        if (!_sessionTokenStore.HasToken)
            return false;

        string? accessToken = _sessionTokenStore.AccessToken;

        // Without a user id there is no account to resume.
        if (string.IsNullOrEmpty(_claimsReader.ReadSubject(accessToken)))
        {
            _logger.LogWarning("Offline sign-in unavailable: the stored access token has no user id.");
            _sessionStore.SetLoggedOut(SignOutReason.OfflineTooLong);
            return false;
        }

        // The refresh token's own expiry is the ceiling on an offline session: once it is dead
        // there is nothing left to use or to come back with.
        DateTime? refreshExpiry = _sessionTokenStore.RefreshExpiresAtUtc ?? _claimsReader.ReadExpiry(_sessionTokenStore.RefreshToken);

        if (refreshExpiry is null)
        {
            _logger.LogWarning("Offline sign-in unavailable: no expiry is known for the stored session.");
            _sessionStore.SetLoggedOut(SignOutReason.OfflineTooLong);
            return false;
        }

        DateTime now = EffectiveNow();

        if (now >= refreshExpiry.Value)
        {
            _logger.LogWarning($"Offline window closed at {refreshExpiry.Value:u}; the server must be reached to continue.");
            _sessionStore.SetLoggedOut(SignOutReason.OfflineTooLong);
            return false;
        }

        _sessionTokenStore.MarkSeen(now);
        _sessionStore.SetOffline(SessionClaims.Read(_claimsReader, accessToken), refreshExpiry.Value);

        _logger.Log($"Signed in offline until {refreshExpiry.Value:u}.");

        return true;
    }

    /// <summary>
    /// The device clock, never earlier than the newest time already seen, so turning the clock
    /// back cannot reopen a closed window.
    /// </summary>
    private DateTime EffectiveNow()
    {
        DateTime clock = _clock.UtcNow;
        DateTime? seen = _sessionTokenStore.LastSeenUtc;

        return seen is { } last && last > clock ? last : clock;
    }
}
