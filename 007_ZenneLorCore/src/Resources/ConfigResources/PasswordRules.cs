/*
 * Scores and checks passwords using a minimum length of 8 and the categories counted by
 * Categories.
 */
namespace VelvoVo.ZenneLor.Core.Auth
{
    public static partial class PasswordRules
    {
        public const int MinimumLength = 8;
        public const int RequiredCategories = 3;

        public static int PassedChecks(string password)
        {
            password ??= string.Empty;
            // Null counts as empty. Length adds 0 or 1 to the score: 7 characters add 0, 8 add 1.
            var lengthOk = password.Length >= MinimumLength ? 1 : 0;
            return lengthOk + Categories(password);
        }

        public static bool IsAcceptable(string password)
        {
            password ??= string.Empty;
            return password.Length >= MinimumLength && Categories(password) >= RequiredCategories;
        }
    }
}
