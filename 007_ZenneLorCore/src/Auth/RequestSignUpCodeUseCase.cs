using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Asks the service to mail an account its confirmation code, from the details the person
/// already typed. The account itself is created by <see cref="RegisterUseCase"/> with that code.
/// </summary>
public sealed class RequestSignUpCodeUseCase
{
    private static readonly string FallbackMessage = Localizable.Text(
        "Couldn't send a code. Please try again.");

    private readonly IAuthService _authService;
    private readonly string _appVersion;
    private readonly ILogger _logger;

    public RequestSignUpCodeUseCase(IAuthService authService, string appVersion, ILogger logger)
    {
        _authService = authService;
        _appVersion = appVersion;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(
        string email,
        string password,
        string confirmPassword,
        string productKey,
        IReadOnlyCollection<string> acceptedDocuments)
    {
        Result<RegisterRequestDto> request = SignUpForm.Build(
            email, password, confirmPassword, productKey, acceptedDocuments, _appVersion, null);

        if (!request.IsSuccess)
            return Result<bool>.Fail(request.Error);

        Result<SignUpCodeResponseDto> result = await _authService.RequestSignUpCodeAsync(request.Value!);

        if (!result.IsSuccess)
        {
            _logger.LogWarning($"Sign-up code request failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");

            // The reader should hear that the service is unreachable, not that the account is taken.
            if (ServerFailure.IsUnreachable(result.StatusCode))
                return Result<bool>.Fail(ServerFailure.UnreachableMessage, result.StatusCode);

            return Result<bool>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        _logger.Log("Sign-up code requested.");

        return Result<bool>.Ok(true);
    }
}
