/*
 * Registers an account with the emailed confirmation code and, on success, signs it in. The code
 * is checked first, then SignUpForm.Build turns the form fields, app version and code into the
 * request sent to the auth service. A failed call is logged and mapped to the shared unreachable
 * message, the server's own message or a fallback. A success without both tokens is treated as
 * unreachable too. Otherwise the issued tokens are stored before SessionStore is set to logged in
 * from the access token's claims.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Creates an account with the confirmation code mailed to its address, and signs it in.
/// </summary>
public sealed class RegisterUseCase
{
    /// <summary>
    /// Shown when the service rejects the registration without giving a message of its own.
    /// </summary>
    private static readonly string FallbackMessage = Localizable.Text(
        "Couldn't create your account. Please try again.");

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

    public async Task<Result<bool>> ExecuteAsync(
        string email,
        string password,
        string confirmPassword,
        string productKey,
        IReadOnlyCollection<string> acceptedDocuments,
        string emailCode)
    {
        // A code that Normalize rejects comes back null, and the use case stops before the form is
        // validated or any request is sent.
        string? code = EmailConfirmationCode.Normalize(emailCode);
        if (code is null)
            return Result<bool>.Fail(EmailConfirmationCode.InvalidMessage);

        // The normalized code goes into the request; any validation error from Build is passed on
        // unchanged.
        Result<RegisterRequestDto> request = SignUpForm.Build(
            email, password, confirmPassword, productKey, acceptedDocuments, _appVersion, code);

        if (!request.IsSuccess)
            return Result<bool>.Fail(request.Error);

        Result<LoginResponseDto> result = await _authService.RegisterAsync(request.Value!);

        if (!result.IsSuccess)
        {
            // A null status, meaning no HTTP answer at all, is logged as "no response".
            _logger.LogWarning($"Registration failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");

            // The reader should hear that the service is unreachable, not that the account is taken.
            if (ServerFailure.IsUnreachable(result.StatusCode))
                return Result<bool>.Fail(ServerFailure.UnreachableMessage, result.StatusCode);

            // The server's own wording wins; the fallback covers a rejection that carries no
            // message.
            return Result<bool>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        // A 200 that carries no tokens is still unusable: there is no session to use.
        if (!result.Value!.CarriesTokens())
        {
            _logger.LogWarning("Registration answered without tokens; treating the server as unreachable.");
            return Result<bool>.Fail(ServerFailure.UnreachableMessage);
        }

        // SaveIssued turns the stated refresh lifetime in minutes into an expiry from the clock;
        // for example, 1440 minutes at noon gives noon the next day. SetLoggedIn then reads the
        // claims from that same access token.
        _sessionTokenStore.SaveIssued(result.Value, _clock.UtcNow);
        _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value.access_token));

        _logger.Log("Account created.");

        return Result<bool>.Ok(true);
    }
}
