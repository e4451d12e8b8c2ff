using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Sets a new password using the emailed reset code, validating the
/// client-side rules before anything goes over the network.
/// </summary>
/// <remarks>
/// Validation happens here rather than only on screen because this is the single entry point for
/// the call.
///
/// Deliberately does not establish a session: the reset result carries no tokens, so the user
/// signs in with the new password afterwards.
/// </remarks>
public sealed class ResetPasswordUseCase
{
    private const string FallbackMessage = "Couldn't reset your password. Please try again.";

    private readonly IAuthService _authService;
    private readonly ILogger _logger;

    public ResetPasswordUseCase(IAuthService authService, ILogger logger)
    {
        _authService = authService;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(
        string? email,
        string? code,
        string? newPassword,
        string? confirmPassword)
    {
        var address = email?.Trim();
        if (string.IsNullOrEmpty(address))
            return Result<bool>.Fail("Enter your email address.");

        // Normalised rather than echoed: the server may receive the code with dashes in different
        // places than the user typed them, and there is only one right structure.
        var normalized = PasswordResetCode.Normalize(code);
        if (normalized is null)
            return Result<bool>.Fail(PasswordResetCode.InvalidMessage);

        if (!PasswordRules.IsAcceptable(newPassword))
            return Result<bool>.Fail(
                $"Your password needs at least {PasswordRules.MinimumLength} characters, with " +
                $"{PasswordRules.RequiredCategories} of: uppercase, lowercase, number, special character.");

        if (newPassword != confirmPassword)
            return Result<bool>.Fail("The passwords don't match.");

        var result = await _authService.ResetPasswordAsync(new ResetPasswordRequestDto
        {
            email = address,
            code = normalized,
            new_password = newPassword ?? string.Empty,
            confirm_new_password = confirmPassword ?? string.Empty,
        });

        if (!result.IsSuccess)
        {
            _logger.LogWarning(
                $"Password reset failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");
            return ServerFailure.IsUnreachable(result.StatusCode)
                ? Result<bool>.Fail(ServerFailure.UnreachableMessage, result.StatusCode)
                : Result<bool>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        _logger.Log("Password reset.");
        return Result<bool>.Ok(true);
    }
}
