using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Legal;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Creates an account (API docs §11, §13.4.3) with the legal agreements the person accepted
/// (API doc §17.4), and signs it in with the token pair it returns.
/// </summary>
/// <remarks>
/// A response that claims success without a session is treated exactly like an unreachable one —
/// there is nothing for the shell to sign in with.
/// </remarks>
public sealed class RegisterUseCase
{
    private const string FallbackMessage = "Couldn't create your account. Please try again.";

    private readonly IAuthService _authService;
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly SessionStore _sessionStore;
    private readonly IJwtClaimsReader _claimsReader;
    private readonly IClock _clock;
    private readonly string _appVersion;
    private readonly ILogger _logger;

    public RegisterUseCase(
        IAuthService authService,
        ISessionTokenStore sessionTokenStore,
        SessionStore sessionStore,
        IJwtClaimsReader claimsReader,
        IClock clock,
        string appVersion,
        ILogger logger)
    {
        _authService = authService;
        _sessionTokenStore = sessionTokenStore;
        _sessionStore = sessionStore;
        _claimsReader = claimsReader;
        _clock = clock;
        _appVersion = appVersion;
        _logger = logger;
    }

    /// <param name="acceptedDocuments">
    /// Which of <see cref="LegalDocuments.All"/> the person ticked (API doc §17.4). Encoded as the
    /// request's agreements array; the caller's checkbox state is the single source of truth for
    /// what is asserted.
    /// </param>
    public async Task<Result<bool>> ExecuteAsync(
        string? email,
        string? password,
        string? confirmPassword,
        string? productKey,
        IReadOnlyCollection<string> acceptedDocuments)
    {
        var result = await _authService.CreateAccountAsync(new CreateAccountRequestDto
        {
            email = email?.Trim() ?? string.Empty,
            password = password ?? string.Empty,
            confirm_password = confirmPassword ?? string.Empty,
            product_key = productKey?.Trim() ?? string.Empty,
            agreements = [.. acceptedDocuments.Select(document => new AgreementDto
            {
                document = document,
                version = LegalDocuments.VersionOf(document),
            })],
        });

        if (!result.IsSuccess)
        {
            _logger.LogWarning($"Account creation failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");
            return ServerFailure.IsUnreachable(result.StatusCode)
                ? Result<bool>.Fail(ServerFailure.UnreachableMessage, result.StatusCode)
                : Result<bool>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        if (!result.Value!.CarriesSession())
        {
            _logger.LogWarning("Account creation answered without a session; treating the server as unreachable.");
            return Result<bool>.Fail(ServerFailure.UnreachableMessage);
        }

        var tokens = result.Value;
        _sessionTokenStore.SaveIssued(tokens, _clock.UtcNow);
        _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, tokens.access_token));

        _logger.Log("Account created; session established.");
        return Result<bool>.Ok(true);
    }
}
