using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Decides where the app should open once its data layer is ready, without asking the user
/// anything. A stored session is refreshed; when the server cannot be reached, the cached copy
/// opens if it is still valid; anything else is sent to Login.
///
/// Asking for the password again is the one thing this use case must not do.
/// </summary>
public sealed class BootstrapSessionUseCase
{
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly RefreshSessionUseCase _refreshSession;
    private readonly ResumeOfflineSessionUseCase _resumeOfflineSession;
    private readonly ILogger _logger;

    public BootstrapSessionUseCase(
        ISessionTokenStore sessionTokenStore,
        RefreshSessionUseCase refreshSession,
        ResumeOfflineSessionUseCase resumeOfflineSession,
        ILogger logger)
    {
        _sessionTokenStore = sessionTokenStore;
        _refreshSession = refreshSession;
        _resumeOfflineSession = resumeOfflineSession;
        _logger = logger;
    }

    /// <returns>Whether the user opens inside the app (<c>true</c>) or at the Login screen (<c>false</c>).</returns>
    public async Task<Result<bool>> ExecuteAsync()
    {
        if (!_sessionTokenStore.HasToken)
        {
            _logger.Log("No stored token — routing to Login.");
            return Result<bool>.Ok(false);
        }

        switch (await _refreshSession.ExecuteAsync())
        {
            case SessionRefreshOutcome.Refreshed:
                _logger.Log("Session restored via stored token.");
                return Result<bool>.Ok(true);

            case SessionRefreshOutcome.Rejected:
                return Result<bool>.Ok(false);

            default:
                return Result<bool>.Ok(_resumeOfflineSession.Execute());
        }
    }
}
