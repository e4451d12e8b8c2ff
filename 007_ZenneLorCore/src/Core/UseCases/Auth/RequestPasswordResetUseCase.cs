using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Asks the server to email a password reset code to the given address (API doc §13.5, screen 80).
/// </summary>
/// <remarks>
/// The success result deliberately carries no flag telling the caller whether the address belongs
/// to an account; the server will not reveal it.
/// </remarks>
public sealed class RequestPasswordResetUseCase
{
    private const string FallbackMessage = "Couldn't send a code. Please try again.";

    private readonly IAuthService _authService;
    private readonly ILogger _logger;

    public RequestPasswordResetUseCase(IAuthService authService, ILogger logger)
    {
        _authService = authService;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(string? email)
    {
        var address = email?.Trim();
        if (string.IsNullOrEmpty(address))
            return Result<bool>.Fail("Enter your email address.");

        var result = await _authService.RequestPasswordResetAsync(address);
        if (!result.IsSuccess)
        {
            _logger.LogWarning(
                $"Password reset request failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");
            return ServerFailure.IsUnreachable(result.StatusCode)
                ? Result<bool>.Fail(ServerFailure.UnreachableMessage, result.StatusCode)
                : Result<bool>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        _logger.Log("Password reset code requested.");
        return Result<bool>.Ok(true);
    }
}
