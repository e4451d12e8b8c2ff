/*
 * Decides at startup whether login can be skipped. With no stored token it reports false.
 * Otherwise it tries a token refresh, and if the refresh neither succeeds nor is rejected it falls
 * back to resuming an offline session.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth
{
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

        public async Task<Result<bool>> ExecuteAsync()
        {
            if (!_sessionTokenStore.HasToken)
            {
                _logger.Log("No stored token — routing to Login.");
                return Result<bool>.Ok(false);
            }

            // Every branch returns Ok, so callers read the bool as "session restored" and not as
            // success or failure; a rejected token yields false and sends the user back to Login.
            switch (await _refreshSession.ExecuteAsync())
            {
                case SessionRefreshOutcome.Refreshed:
                    _logger.Log("Session restored via stored token.");
                    return Result<bool>.Ok(true);
                case SessionRefreshOutcome.Rejected:
                    return Result<bool>.Ok(false);
                // Any outcome other than Refreshed or Rejected lands here, and the offline resume
                // decides the result.
                default:
                    return Result<bool>.Ok(_resumeOfflineSession.Execute());
            }
        }
    }

}
