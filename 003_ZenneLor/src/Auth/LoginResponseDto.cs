/*
 * Defines request and response shapes for the account calls. They cover login tokens with expiry
 * values, registration, the sign-up code, agreements, password reset, product key redemption and
 * the account secret. Property names are in snake_case, so a serializer that maps by property name
 * uses them as written.
 */
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Auth;

/// <summary>
/// This class is not sealed, unlike the other DTOs here, because RedeemProductKeyResponseDto
/// derives from it.
/// </summary>
public class LoginResponseDto {
    public string? access_token { get; init; }

    public string? refresh_token { get; init; }

    public int token_expiry { get; init; }

    public int refresh_token_expiry { get; init; }
}

/// <summary>
/// RefreshRequestDto, ForgotPasswordRequestDto and RedeemProductKeyRequestDto each hold the same
/// single value that RefreshAsync, RequestPasswordResetAsync and RedeemProductKeyAsync take as a
/// plain string.
/// </summary>
public sealed class RefreshRequestDto {
    public string? refresh_token { get; init; }
}

public sealed class RegisterRequestDto {
    public string? email { get; init; }

    public string? password { get; init; }

    public string? confirm_password { get; init; }

    public string? product_key { get; init; }

    /// <summary>
    /// Each agreement pairs a document with a version, and the list itself may be null.
    /// </summary>
    public IReadOnlyList<AgreementDto>? agreements { get; init; }

    public string? app_version { get; init; }

    public string? email_code { get; init; }
}

public sealed class SignUpCodeResponseDto {
    public string? detail { get; init; }
}

public sealed class AgreementDto {
    public string? document { get; init; }

    public string? version { get; init; }
}

public sealed class AcceptAgreementsRequestDto {
    public IReadOnlyList<AgreementDto>? agreements { get; init; }

    public string? app_version { get; init; }
}

public sealed class ForgotPasswordRequestDto {
    public string? email { get; init; }
}

public sealed class ForgotPasswordResponseDto {
    public string? detail { get; init; }
}

public sealed class ResetPasswordRequestDto {
    public string? email { get; init; }

    public string? code { get; init; }

    public string? new_password { get; init; }

    public string? confirm_new_password { get; init; }
}

public sealed class RedeemProductKeyRequestDto {
    public string? product_key { get; init; }
}

public sealed class ProductDto {
    public string? code { get; init; }

    public string? name { get; init; }

    public string? kind { get; init; }
}

/// <summary>
/// Inherits the token fields, so a redemption can return new tokens together with the redeemed
/// product.
/// </summary>
public sealed class RedeemProductKeyResponseDto : LoginResponseDto {
    public ProductDto? product { get; init; }
}

public sealed class AccountSecretDto {
    public string? account_secret { get; init; }
}
