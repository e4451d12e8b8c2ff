/*
 * Performs account operations, each asynchronous and wrapped in a Result. They cover login, token
 * refresh, launcher-token validation, sign-up with an emailed code, registration, product key
 * redemption, agreement acceptance, password change and reset, and reading the account secret.
 * Login, refresh, validation, registration, agreement acceptance and redemption all return token
 * fields, since RedeemProductKeyResponseDto derives from LoginResponseDto. Callers can therefore
 * store new tokens after any of these calls.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Auth;

public interface IAuthService {
    Task<Result<LoginResponseDto>> LoginAsync(string username, string password);
    Task<Result<bool>> ChangePasswordAsync(string oldPassword, string newPassword);
    Task<Result<LoginResponseDto>> RefreshAsync(string refreshToken);
    Task<Result<LoginResponseDto>> ValidateTokenAsync(string launcherToken);
    Task<Result<SignUpCodeResponseDto>> RequestSignUpCodeAsync(RegisterRequestDto request);
    Task<Result<LoginResponseDto>> RegisterAsync(RegisterRequestDto request);
    Task<Result<RedeemProductKeyResponseDto>> RedeemProductKeyAsync(string productKey);
    Task<Result<LoginResponseDto>> AcceptAgreementsAsync(AcceptAgreementsRequestDto request);
    Task<Result<ForgotPasswordResponseDto>> RequestPasswordResetAsync(string email);
    Task<Result<bool>> ResetPasswordAsync(ResetPasswordRequestDto request);
    Task<Result<AccountSecretDto>> GetAccountSecretAsync();
}
