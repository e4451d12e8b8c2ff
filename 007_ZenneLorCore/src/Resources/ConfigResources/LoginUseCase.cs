/*
 * Logs in with a username and password. On success it stores the issued token with the current
 * time and marks the session logged in, using claims read from the access token.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth
{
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
            var login = await _authService.LoginAsync(username, password);
            if (!login.IsSuccess)
            {
                _logger.LogWarning("Login failed: " + login.Error);
                // Unreachable-server failures get a fixed message. Other failures show the
                // server's own message when there is one and the error text otherwise, and both
                // paths keep the status code.
                if (ServerFailure.IsUnreachable(login.StatusCode))
                {
                    return Result<bool>.Fail(ServerFailure.UnreachableMessage, login.StatusCode);
                }

                return Result<bool>.Fail(login.ServerMessage ?? login.Error, login.StatusCode);
            }

            // Saving the token comes before SetLoggedIn, so the stored token is already in place
            // when the session switches to logged in.
            _sessionTokenStore.SaveIssued(login.Value, _clock.UtcNow);
            _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, login.Value.access_token));
            _logger.Log("Login successful.");
            return Result<bool>.Ok(true);
        }
    }
}
