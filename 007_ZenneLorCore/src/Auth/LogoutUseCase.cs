using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Ends the session: deletes every stored token (including the session-start time) and records
/// the logged-out state. Tokens are removed locally only.
/// </summary>
public sealed class LogoutUseCase
{
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly SessionStore _sessionStore;
    private readonly ILogger _logger;

    public LogoutUseCase(ISessionTokenStore sessionTokenStore, SessionStore sessionStore, ILogger logger)
    {
        _sessionTokenStore = sessionTokenStore;
        _sessionStore = sessionStore;
        _logger = logger;
    }

    public void Execute()
    {
        _sessionTokenStore.Clear();
        _sessionStore.SetLoggedOut(SignOutReason.None);
        _logger.Log("User logged out.");
    }
}
