using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Renews the access token with the refresh token.
/// </summary>
public sealed class RefreshSessionUseCase
{
    /// <summary>The status the service answers when the refresh token is spent or revoked.</summary>
    private const int Unauthorized = 401;

    private readonly IAuthService _authService;
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly SessionStore _sessionStore;
    private readonly IJwtClaimsReader _claimsReader;
    private readonly IClock _clock;
    private readonly ResumeOfflineSessionUseCase _resumeOfflineSession;
    private readonly ILogger _logger;

    /// <summary>One in-flight refresh at a time. Several requests can fail at once; the first
    /// does the refreshing and the rest await the same outcome, otherwise a second refresh would
    /// present the token the first just rotated and read its own success as a rejection.</summary>
    private Task<SessionRefreshOutcome>? _inFlight;

    public RefreshSessionUseCase(
        IAuthService authService,
        ISessionTokenStore sessionTokenStore,
        SessionStore sessionStore,
        IJwtClaimsReader claimsReader,
        IClock clock,
        ResumeOfflineSessionUseCase resumeOfflineSession,
        ILogger logger)
    {
        _authService = authService;
        _sessionTokenStore = sessionTokenStore;
        _sessionStore = sessionStore;
        _claimsReader = claimsReader;
        _clock = clock;
        _resumeOfflineSession = resumeOfflineSession;
        _logger = logger;
    }

    public Task<SessionRefreshOutcome> ExecuteAsync()
    {
        if (_inFlight is not null && !_inFlight.IsCompleted)
            return _inFlight;

        _inFlight = RefreshAsync();
        return _inFlight;
    }

    private async Task<SessionRefreshOutcome> RefreshAsync()
    {
        string? refreshToken = _sessionTokenStore.RefreshToken;
        if (string.IsNullOrEmpty(refreshToken))
            return SessionRefreshOutcome.Rejected;

        Result<LoginResponseDto> result = await _authService.RefreshAsync(refreshToken);

        if (result.IsSuccess && result.Value!.CarriesTokens())
        {
            _sessionTokenStore.SaveIssued(result.Value, _clock.UtcNow);
            _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value.access_token));
            return SessionRefreshOutcome.Refreshed;
        }

        if (result.StatusCode == Unauthorized)
        {
            // Only sign out if nothing else refreshed the store meanwhile; otherwise this would
            // throw away a session another path has just re-established.
            if (string.Equals(_sessionTokenStore.RefreshToken, refreshToken, StringComparison.Ordinal))
            {
                _logger.LogWarning("Session refresh was refused; signing out.");
                _sessionTokenStore.Clear();
                _sessionStore.SetLoggedOut(SignOutReason.SessionEnded);
            }

            return SessionRefreshOutcome.Rejected;
        }

        _logger.LogWarning(
            $"Session refresh could not reach the server: {result.Error ?? "response carried no tokens"}");

        // The server cannot be asked, so carry on offline on the tokens already held.
        if (_sessionStore.IsLoggedIn)
            _resumeOfflineSession.Execute();

        return SessionRefreshOutcome.Unreachable;
    }
}
