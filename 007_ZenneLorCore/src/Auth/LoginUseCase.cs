/*
 * Sends the credentials to the auth service, then either turns a failure into user-facing copy or
 * saves the issued tokens and marks the session signed in. A failure comes back as a failed Result
 * that keeps the HTTP status.
 */
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Authenticates a user against the server, persists the token pair and the session-start
/// timestamp, and records the login state.
/// </summary>
public sealed class LoginUseCase
{
    private readonly IAuthService _authService;
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly SessionStore _sessionStore;
    private readonly IJwtClaimsReader _claimsReader;
    private readonly IClock _clock;
    private readonly ILogger _logger;

    public LoginUseCase(
        IAuthService authService,
        ISessionTokenStore sessionTokenStore,
        SessionStore sessionStore,
        IJwtClaimsReader claimsReader,
        IClock clock,
        ILogger logger)
    {
        _authService = authService;
        _sessionTokenStore = sessionTokenStore;
        _sessionStore = sessionStore;
        _claimsReader = claimsReader;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(string username, string password)
    {
        var result = await _authService.LoginAsync(username, password);
        if (!result.IsSuccess)
        {
            _logger.LogWarning("Login failed: " + result.Error);
            // A null status, any 5xx, 408 or 429 gets the shared unreachable copy, so an
            // unanswered login is not reported as bad credentials. Otherwise the server's message
            // is used, or the raw error if there is none.
            return ServerFailure.IsUnreachable(result.StatusCode)
                ? Result<bool>.Fail(ServerFailure.UnreachableMessage, result.StatusCode)
                : Result<bool>.Fail(result.ServerMessage ?? result.Error!, result.StatusCode);
        }

        // Saved before SetLoggedIn, so the logged-in state always has a stored token pair behind
        // it.
        _sessionTokenStore.SaveIssued(result.Value!, _clock.UtcNow);
        // Claims are read from the access token just issued.
        _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value!.access_token));
        _logger.Log("Login successful.");
        return Result<bool>.Ok(true);
    }
}
