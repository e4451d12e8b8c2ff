using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Launch-time check that the launcher's token may enter this session. It validates the token
/// against the server, then stores it and its claims the same way a password login does.
/// </summary>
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
            _logger.LogWarning("Launcher token validation failed: HTTP " + (result.StatusCode?.ToString() ?? "no response"));
            return Result<bool>.Fail(result.Error, result.StatusCode, result.ServerMessage);
        }

        if (result.Value == null
            || string.IsNullOrEmpty(result.Value.access_token)
            || string.IsNullOrEmpty(result.Value.refresh_token))
        {
            _logger.LogWarning("Launcher token validation returned no usable tokens.");
            return Result<bool>.Ok(false);
        }

        _sessionTokenStore.SaveIssued(result.Value!, _clock.UtcNow);
        _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value!.access_token));
        _logger.Log("Launcher token validated successfully.");
        return Result<bool>.Ok(true);
    }

    /// <summary>
    /// Whether the stored session is already the launcher's player. A leftover session for
    /// another account (the user signed in as someone else in the application) doesn't count:
    /// its avatar edits belong to that account and must not bleed into this one.
    /// </summary>
    public bool IsStoredSessionFor(string launcherToken)
    {
        if (!_sessionTokenStore.HasToken)
        {
            return false;
        }

        var launcherEmail = _claimsReader.ReadEmail(launcherToken);
        var sessionEmail = _claimsReader.ReadEmail(_sessionTokenStore.AccessToken);
        if (string.IsNullOrEmpty(launcherEmail))
        {
            _logger.LogWarning("The launcher's token has no email, so the stored session can't be matched to its player.");
            return false;
        }

        return string.Equals(launcherEmail, sessionEmail, StringComparison.OrdinalIgnoreCase);
    }

    public static readonly string UnreachableMessage = Localizable.Text(
        "Can't reach the ZenneLor servers to sign you in. Check your internet connection, then start ZenneLor from the launcher again.");
}
