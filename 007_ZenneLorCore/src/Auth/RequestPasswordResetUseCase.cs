/*
 * Asks the auth service to mail a password reset code to a trimmed address. Blank input is refused
 * before any request is made. A failed call is logged with its status and mapped to the
 * unreachable message, the server's message or a fallback. Success returns true.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Asks for a password reset code to be mailed.
/// </summary>
public sealed class RequestPasswordResetUseCase
{
    private static readonly string FallbackMessage = Localizable.Text(
        "Couldn't send a code. Please try again.");

    private readonly IAuthService _authService;
    private readonly ILogger _logger;

    public RequestPasswordResetUseCase(IAuthService authService, ILogger logger)
    {
        _authService = authService;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(string email)
    {
        // Trimming makes a whitespace-only address empty, so it takes the same prompt path as null
        // or "".
        string? normalized = email?.Trim();
        if (string.IsNullOrEmpty(normalized))
            return Result<bool>.Fail(Localizable.Text("Enter your email address."));

        Result<ForgotPasswordResponseDto> result = await _authService.RequestPasswordResetAsync(normalized);

        if (!result.IsSuccess)
        {
            _logger.LogWarning(
                $"Password reset request failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");

            // A server failure names the service, not the address.
            if (ServerFailure.IsUnreachable(result.StatusCode))
                return Result<bool>.Fail(ServerFailure.UnreachableMessage, result.StatusCode);

            // The server's own message is preferred; the fallback covers a failure that carries
            // none.
            return Result<bool>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        _logger.Log("Password reset code requested.");

        return Result<bool>.Ok(true);
    }
}
