/*
 * Changes the user's password through the auth service, first signing in with the given username
 * and old password when the session store reports no active login. A successful sign-in saves the
 * issued tokens with the clock's current time and marks the session logged in with claims read
 * from the access token, the same steps LoginUseCase takes. Failures are logged and returned as
 * failed results instead of being thrown.
 */
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>Signs in first when needed, then delegates the password change to the server.</summary>
public sealed class ChangePasswordUseCase
{
    private readonly IAuthService _authService;
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly SessionStore _sessionStore;
    private readonly IJwtClaimsReader _claimsReader;
    private readonly IClock _clock;
    private readonly ILogger _logger;

    public ChangePasswordUseCase(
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

    public async Task<Result<bool>> ExecuteAsync(string username, string oldPassword, string newPassword)
    {
        // Signed out: satisfy step 1 of the API flow (fresh access token) before changing.
        if (!_sessionStore.IsLoggedIn)
        {
            // Only the signed-out path uses the username; while a session is active it is ignored.
            if (string.IsNullOrEmpty(username))
                return Result<bool>.Fail("Email is required to change password while signed out.");

            var login = await _authService.LoginAsync(username, oldPassword);
            if (!login.IsSuccess)
            {
                _logger.LogWarning("Change password — login step failed: " + login.Error);
                // An unreachable server gets the shared message. Any other login failure is
                // reported as a credential mismatch, so a wrong old password stops here and
                // ChangePasswordAsync is never called.
                return Result<bool>.Fail(ServerFailure.IsUnreachable(login.StatusCode)
                    ? ServerFailure.UnreachableMessage
                    : "Email or current password don't match.");
            }

            // The tokens and the logged-in state are stored before the change call below, so that
            // call runs after step 1 of the flow is complete.
            _sessionTokenStore.SaveIssued(login.Value!, _clock.UtcNow);
            _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, login.Value!.access_token));
        }

        var result = await _authService.ChangePasswordAsync(oldPassword, newPassword);
        if (!result.IsSuccess)
        {
            _logger.LogWarning("Change password failed: " + result.Error);
            // The server's error is passed through unchanged. A session opened in the signed-out
            // branch above stays logged in even when the change fails.
            return Result<bool>.Fail(result.Error);
        }

        _logger.Log("Password changed successfully.");
        return Result<bool>.Ok(true);
    }
}
