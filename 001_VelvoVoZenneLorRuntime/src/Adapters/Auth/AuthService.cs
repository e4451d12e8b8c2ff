/*
 * Turns each account operation into exactly one HTTP call on the injected API client and returns
 * that call's Result unchanged. Login and password change send form fields; refresh, registration,
 * product keys, agreements and password reset post a request object; token validation and the
 * account secret use GET. The only state is the client itself, so the methods can be called in any
 * order and concurrently as far as this class is concerned.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Auth
{
    public sealed class AuthService : IAuthService
    {
        private readonly IApiClient _apiClient;

        public AuthService(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public Task<Result<bool>> ChangePasswordAsync(string oldPassword, string newPassword)
        {
            // The confirmation field is filled from newPassword itself, so this call never sends a
            // mismatched pair; any check that the user typed the password twice must happen before
            // this method.
            var body = new Dictionary<string, string>
            {
                { "old_password", oldPassword },
                { "new_password", newPassword },
                { "confirm_new_password", newPassword }
            };
            // Posted as form fields rather than a serialized object, and the reply is read as a
            // bool result.
            return _apiClient.PostFormAsync<bool>(
                "/v1/users/me/change-password",
                body);
        }

        public Task<Result<LoginResponseDto>> LoginAsync(string username, string password)
        {
            // Sent as form fields, unlike RefreshAsync and RegisterAsync, which post request
            // objects.
            var body = new Dictionary<string, string>
            {
                { "username", username },
                { "password", password }
            };
            return _apiClient.PostFormAsync<LoginResponseDto>(
                "/v1/auth/login",
                body);
        }

        public Task<Result<LoginResponseDto>> RefreshAsync(string refreshToken)
        {
            // Returns the same LoginResponseDto type as LoginAsync, so callers can handle a
            // refreshed session and a new login alike.
            return _apiClient.PostAsync<LoginResponseDto>(
                "/v1/auth/refresh",
                new RefreshRequestDto { refresh_token = refreshToken });
        }

        public Task<Result<LoginResponseDto>> ValidateTokenAsync(string launcherToken)
        {
            // The launcher token is passed to GetAsync alongside the path instead of in a body;
            // the result is a login response like LoginAsync's.
            return _apiClient.GetAsync<LoginResponseDto>(
                "/v1/auth/token",
                launcherToken);
        }

        /// <summary>
        /// Takes the same RegisterRequestDto as RegisterAsync: this call asks for a sign-up code,
        /// RegisterAsync completes registration and returns a login response.
        /// </summary>
        public Task<Result<SignUpCodeResponseDto>> RequestSignUpCodeAsync(RegisterRequestDto request)
        {
            return _apiClient.PostAsync<SignUpCodeResponseDto>(
                "/v1/auth/register/code",
                request);
        }

        public Task<Result<LoginResponseDto>> RegisterAsync(RegisterRequestDto request)
        {
            return _apiClient.PostAsync<LoginResponseDto>(
                "/v1/auth/register",
                request);
        }

        public Task<Result<RedeemProductKeyResponseDto>> RedeemProductKeyAsync(string productKey)
        {
            return _apiClient.PostAsync<RedeemProductKeyResponseDto>(
                "/v1/users/me/product-keys",
                new RedeemProductKeyRequestDto { product_key = productKey });
        }

        /// <summary>
        /// Returns a login response rather than a bool, the same type LoginAsync gives.
        /// </summary>
        public Task<Result<LoginResponseDto>> AcceptAgreementsAsync(AcceptAgreementsRequestDto request)
        {
            return _apiClient.PostAsync<LoginResponseDto>(
                "/v1/users/me/agreements",
                request);
        }

        /// <summary>
        /// First step of a reset: this sends the email, and ResetPasswordAsync later posts the
        /// reset request object.
        /// </summary>
        public Task<Result<ForgotPasswordResponseDto>> RequestPasswordResetAsync(string email)
        {
            return _apiClient.PostAsync<ForgotPasswordResponseDto>(
                "/v1/auth/forgot-password",
                new ForgotPasswordRequestDto { email = email });
        }

        public Task<Result<bool>> ResetPasswordAsync(ResetPasswordRequestDto request)
        {
            return _apiClient.PostAsync<bool>(
                "/v1/auth/reset-password",
                request);
        }

        public Task<Result<AccountSecretDto>> GetAccountSecretAsync()
        {
            // Plain GET on the path with no token argument, unlike ValidateTokenAsync.
            return _apiClient.GetAsync<AccountSecretDto>("/v1/auth/account-secret");
        }
    }
}
