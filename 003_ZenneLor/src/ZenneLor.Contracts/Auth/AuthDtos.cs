using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Auth
{
    // Wire shapes for the auth endpoints. Property names match the API schema
    // (snake_case) directly, so a serializer binds them without a naming policy
    // or attributes.

    public class LoginResponseDto
    {
        public string access_token { get; init; }
        public string refresh_token { get; init; }
        public int token_expiry { get; init; }
        public int refresh_token_expiry { get; init; }
    }

    // POST /refresh body — the desktop client keeps no cookies, so the refresh
    // token rides in the JSON body rather than an HttpOnly cookie.
    public sealed class RefreshRequestDto
    {
        public string refresh_token { get; init; }
    }

    // POST /register body.
    public sealed class RegisterRequestDto
    {
        public string email { get; init; }
        public string password { get; init; }
        public string confirm_password { get; init; }
        public string product_key { get; init; }
        public IReadOnlyList<AgreementDto> agreements { get; init; }
        public string app_version { get; init; }
    }

    public sealed class AgreementDto
    {
        public string document { get; init; }
        public string version { get; init; }
    }

    // POST /me/agreements/accept body — for an account that already exists and was
    // snagged on a new version.
    public sealed class AcceptAgreementsRequestDto
    {
        public IReadOnlyList<AgreementDto> agreements { get; init; }
        public string app_version { get; init; }
    }

    public sealed class ForgotPasswordRequestDto
    {
        public string email { get; init; }
    }

    public sealed class ForgotPasswordResponseDto
    {
        public string detail { get; init; }
    }

    public sealed class ResetPasswordRequestDto
    {
        public string email { get; init; }
        public string code { get; init; }
        public string new_password { get; init; }
        public string confirm_new_password { get; init; }
    }

    public sealed class RedeemProductKeyRequestDto
    {
        public string product_key { get; init; }
    }

    // What the server says a product key is for — its code, a display name, and
    // its kind. Shown to the user so they see what the key they entered did.
    public sealed class ProductDto
    {
        public string code { get; init; }
        public string name { get; init; }
        public string kind { get; init; }
    }

    // /products/redeem. Extends LoginResponseDto rather than repeating its four
    // fields — conceptually a login response that also reports what was bought.
    public sealed class RedeemProductKeyResponseDto : LoginResponseDto
    {
        public ProductDto product { get; init; }
    }

    // /me/account-secret body — the raw 32-byte secret, base64-encoded for the
    // JSON body.
    public sealed class AccountSecretDto
    {
        public string account_secret { get; init; }
    }

    public static class ProductKinds
    {
        public const string Access = "access";
        public const string ItemPack = "item_pack";
    }
}
