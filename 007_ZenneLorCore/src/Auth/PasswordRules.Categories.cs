namespace VelvoVo.ZenneLor.Core.Auth;

public static partial class PasswordRules
{
    /// <summary>
    /// How many of the four character categories (uppercase, lowercase, number, special
    /// character) <paramref name="password"/> draws from.
    /// </summary>
    private static int Categories(string password)
    {
        bool upper = false, lower = false, digit = false, special = false;
        foreach (char c in password)
        {
            if (char.IsUpper(c)) upper = true;
            else if (char.IsLower(c)) lower = true;
            else if (char.IsDigit(c)) digit = true;
            else if (!char.IsWhiteSpace(c)) special = true;
        }
        return (upper ? 1 : 0) + (lower ? 1 : 0) + (digit ? 1 : 0) + (special ? 1 : 0);
    }
}
