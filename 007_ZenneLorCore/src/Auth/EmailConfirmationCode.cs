/*
 * Forwards the placeholder, normalization, typed formatting and invalid message to
 * PasswordResetCode, so confirmation codes follow exactly the same rules as reset codes.
 */
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth
{
    public static class EmailConfirmationCode
    {
        public const string Placeholder = PasswordResetCode.Placeholder;

        public static string Normalize(string raw) => PasswordResetCode.Normalize(raw);
        public static string FormatTyped(string typed) => PasswordResetCode.FormatTyped(typed);

        public static readonly string InvalidMessage = PasswordResetCode.InvalidMessage;
    }
}
