using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Exchanges the stored refresh token for a fresh token pair so the session can
/// continue.
/// </summary>
/// <remarks>
/// The three outcomes mean very different things to the shell:
///
/// <list type="bullet">
/// <item><term><see cref="SessionRefreshOutcome.Refreshed"/></term><description>The pair rolled and
/// is stored; work may continue online.</description></item>
/// <item><term><see cref="SessionRefreshOutcome.Rejected"/></term><description>No refresh token is
/// stored, or the server answered 401. Only a 401 for the refresh token that is still stored tears
/// the session down, with <see cref="SignOutReason.SessionEnded"/>.</description></item>
/// <item><term><see cref="SessionRefreshOutcome.Unreachable"/></term><description>Anything else.
/// The stored session stands; a signed-in session is re-checked against its cached copy.
/// </description></item>
/// </list>
///
/// Only one refresh runs at a time. The stored refresh token is single-use, so two overlapping
/// refreshes would present the same one twice. Concurrent callers share the result of the
/// in-flight call instead.
/// </remarks>
public sealed class RefreshSessionUseCase
{
    private const int Unauthorized = 401;

    private readonly IAuthService _authService;
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly SessionStore _sessionStore;
    private readonly IJwtClaimsReader _claimsReader;
    private readonly IClock _clock;
    private readonly ResumeOfflineSessionUseCase _resumeOfflineSession;
    private readonly ILogger _logger;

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
        if (_inFlight is { IsCompleted: false } running)
            return running;

        _inFlight = RefreshAsync();
        return _inFlight;
    }

    private async Task<SessionRefreshOutcome> RefreshAsync()
    {
        var refreshToken = _sessionTokenStore.RefreshToken;
        if (string.IsNullOrEmpty(refreshToken))
            return SessionRefreshOutcome.Rejected;

        var result = await _authService.RefreshAsync(refreshToken);
        if (result.IsSuccess && result.Value!.CarriesTokens())
        {
            _sessionTokenStore.SaveIssued(result.Value, _clock.UtcNow);
            _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value!.access_token));
            return SessionRefreshOutcome.Refreshed;
        }

        if (result.StatusCode == Unauthorized)
        {
            // A rotation may have succeeded between sending this request and reading its response —
            // by another refresh, or by a login that replaced the session outright. If the current
            // refresh token is not the one just presented, the stored session is left alone.
            if (!string.Equals(_sessionTokenStore.RefreshToken, refreshToken, StringComparison.Ordinal))
            {
                return SessionRefreshOutcome.Rejected;
            }

            _logger.LogWarning("Session refresh was refused; signing out.");
            _sessionTokenStore.Clear();
            // SessionEnded: the server ended this session.
            _sessionStore.SetLoggedOut(SignOutReason.SessionEnded);
            return SessionRefreshOutcome.Rejected;
        }

        // Everything that did not carry a refused status is the network failing:
        // unreachable, timed out, an unreadable body, or a success envelope without tokens.
        // A signed-in session is re-checked against its cached copy meanwhile.
        _logger.LogWarning(
            "Session refresh could not reach the server: " + (result.Error ?? "response carried no tokens"));
        if (_sessionStore.IsLoggedIn)
            _resumeOfflineSession.Execute();
        return SessionRefreshOutcome.Unreachable;
    }
}
