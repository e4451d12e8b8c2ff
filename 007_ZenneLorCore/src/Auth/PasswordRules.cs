namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// The new-password rule every account-creating and password-changing screen offers: at least
/// 8 characters, drawing on at least 3 of uppercase, lowercase, number and special character.
/// </summary>
/// <remarks>
/// One rule for every entry point, so no two screens can disagree about the same password.
/// </remarks>
public static partial class PasswordRules
{
    public const int MinimumLength = 8;

    /// <summary>How many character categories a password must draw from.</summary>
    public const int RequiredCategories = 3;

    /// <summary>
    /// How many new-password checks <paramref name="password"/> passes: the length check plus
    /// one per character category it draws from.
    /// </summary>
    public static int PassedChecks(string? password)
    {
        password ??= string.Empty;
        return (password.Length >= MinimumLength ? 1 : 0) + Categories(password);
    }

    public static bool IsAcceptable(string? password)
    {
        password ??= string.Empty;
        return password.Length >= MinimumLength && Categories(password) >= RequiredCategories;
    }
}
