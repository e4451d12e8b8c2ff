/*
 * Sets a new password using the mailed reset code. Input is checked locally in a fixed order:
 * email, code, password strength, then confirmation match. The first failure is returned without
 * contacting the service. Service failures are mapped to the unreachable, server or fallback
 * message, as in the other auth use cases.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Sets a new password with the mailed code.
/// </summary>
public sealed class ResetPasswordUseCase
{
    private static readonly string FallbackMessage = Localizable.Text(
        "Couldn't reset your password. Please try again.");

    private readonly IAuthService _authService;
    private readonly ILogger _logger;

    public ResetPasswordUseCase(IAuthService authService, ILogger logger)
    {
        _authService = authService;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(string email, string code, string newPassword, string confirmPassword)
    {
        string? normalizedEmail = email?.Trim();
        if (string.IsNullOrEmpty(normalizedEmail))
            return Result<bool>.Fail(Localizable.Text("Enter your email address."));

        // A null result means the code failed the format check, and its own message is returned.
        string? normalizedCode = PasswordResetCode.Normalize(code);
        if (normalizedCode is null)
            return Result<bool>.Fail(PasswordResetCode.InvalidMessage);

        // The strength rule lives in PasswordRules.IsAcceptable; this text describes it to the
        // user and must be kept in step with it.
        if (!PasswordRules.IsAcceptable(newPassword))
            return Result<bool>.Fail(Localizable.Text(
                "Your password needs at least 8 characters, with 3 of: uppercase, lowercase, number, special character."));

        // This is an ordinal comparison of the untrimmed strings, so a trailing space in only one
        // field counts as a mismatch.
        if (newPassword != confirmPassword)
            return Result<bool>.Fail(Localizable.Text("The passwords don't match."));

        // Both passwords are sent; the server receives the confirmation as well.
        Result<bool> result = await _authService.ResetPasswordAsync(new ResetPasswordRequestDto
        {
            email = normalizedEmail,
            code = normalizedCode,
            new_password = newPassword,
            confirm_new_password = confirmPassword,
        });

        if (!result.IsSuccess)
        {
            _logger.LogWarning(
                $"Password reset failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");

            // A server failure must not read as a stale code: the holder would retry the wrong thing.
            if (ServerFailure.IsUnreachable(result.StatusCode))
                return Result<bool>.Fail(ServerFailure.UnreachableMessage, result.StatusCode);

            // The server's message is preferred over the fallback, and the status code is kept
            // with it.
            return Result<bool>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        _logger.Log("Password reset.");

        return Result<bool>.Ok(true);
    }
}
