/*
 * Changes the user's password. When no session is active, it first signs in with the given email
 * and current password, saves the issued tokens with the current time, and marks the session store
 * logged in with claims read from the access token. Only after that does it make the change
 * request. Failures are logged and returned as a failed result rather than thrown.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth
{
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
            // The username is only used when signed out, and an active session skips the sign-in
            // step entirely.
            if (!_sessionStore.IsLoggedIn)
            {
                if (string.IsNullOrEmpty(username))
                {
                    return Result<bool>.Fail(Localizable.Text("Email is required to change password while signed out."));
                }

                var login = await _authService.LoginAsync(username, oldPassword);
                if (!login.IsSuccess)
                {
                    _logger.LogWarning("Change password — login step failed: " + login.Error);
                    // An unreachable server gets its own message, so a network outage is not
                    // reported as wrong credentials.
                    if (ServerFailure.IsUnreachable(login.StatusCode))
                    {
                        return Result<bool>.Fail(ServerFailure.UnreachableMessage);
                    }
                    // Generic message — never reveal whether the email is registered.
                    return Result<bool>.Fail(Localizable.Text("Email or current password don't match."));
                }

                _sessionTokenStore.SaveIssued(login.Value, _clock.UtcNow);
                _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, login.Value.access_token));
            }

            // The current password is sent again even after a successful sign-in above.
            var changeResult = await _authService.ChangePasswordAsync(oldPassword, newPassword);
            if (!changeResult.IsSuccess)
            {
                _logger.LogWarning("Change password failed: " + changeResult.Error);
                // Prefers the server's message and falls back to the error text; the status code
                // is passed through for the caller.
                return Result<bool>.Fail(changeResult.ServerMessage ?? changeResult.Error, changeResult.StatusCode);
            }

            _logger.Log("Password changed successfully.");
            return Result<bool>.Ok(true);
        }
    }
}
