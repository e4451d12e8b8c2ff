using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Auth
{
    // ValidateTokenAsync exchanges a launcher token for the access/refresh tokens;
    // it needs no bearer token, so it exists as its own endpoint.
    public interface IAuthService
    {
        Task<Result<LoginResponseDto>> LoginAsync(string username, string password);
        Task<Result<bool>> ChangePasswordAsync(string oldPassword, string newPassword);

        // POST /refresh — exchanges a stored refresh token for a fresh access token.
        // The backend returns both tokens together, so the caller swaps the pair.
        Task<Result<LoginResponseDto>> RefreshAsync(string refreshToken);
        Task<Result<LoginResponseDto>> ValidateTokenAsync(string launcherToken);
        Task<Result<LoginResponseDto>> RegisterAsync(RegisterRequestDto request);
        Task<Result<RedeemProductKeyResponseDto>> RedeemProductKeyAsync(string productKey);
        Task<Result<LoginResponseDto>> AcceptAgreementsAsync(AcceptAgreementsRequestDto request);
        Task<Result<ForgotPasswordResponseDto>> RequestPasswordResetAsync(string email);
        Task<Result<bool>> ResetPasswordAsync(ResetPasswordRequestDto request);
        /// GET /me/account-secret — the account secret, base64-encoded.
        /// Only valid with account-password auth; the repository guarantees
        /// that before calling.
        Task<Result<AccountSecretDto>> GetAccountSecretAsync();
    }
}
