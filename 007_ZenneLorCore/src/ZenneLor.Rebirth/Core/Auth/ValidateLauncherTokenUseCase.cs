/*
 * Checks a launcher-supplied token with the auth service and, on success, turns the reply into a
 * signed-in session. The tokens are saved with an expiry counted from the clock's current time
 * before SessionStore is told the user is logged in, so they are stored by the time
 * SessionStore.Changed fires. On failure the warning is logged and the service's error and status
 * code are passed back, and neither store is touched.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth
{
    public sealed class ValidateLauncherTokenUseCase
    {
        private readonly IAuthService _authService;
        private readonly ISessionTokenStore _sessionTokenStore;
        private readonly SessionStore _sessionStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly IClock _clock;
        private readonly ILogger _logger;

        public ValidateLauncherTokenUseCase(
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

        public async Task<Result<bool>> ExecuteAsync(string launcherToken)
        {
            var result = await _authService.ValidateTokenAsync(launcherToken);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"Launcher token validation failed: {result.Error}");
                return Result<bool>.Fail(result.Error, result.StatusCode);
            }

            _sessionTokenStore.SaveIssued(result.Value, _clock.UtcNow);
            // Claims are read from the access token in the service's reply, not from the launcher
            // token passed in.
            _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value.access_token));
            _logger.Log("Launcher token validated successfully.");
            return Result<bool>.Ok(true);
        }
    }
}
