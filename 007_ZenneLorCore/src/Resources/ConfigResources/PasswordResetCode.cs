/*
 * Password reset codes are two groups of four characters, written XXXX-XXXX. GroupedCode does the
 * normalizing and typed formatting using these sizes.
 */
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth
{
    public static class PasswordResetCode
    {
        public const int Groups = 2;
        public const int GroupLength = 4;
        public const string Placeholder = "XXXX-XXXX";

        public static string Normalize(string raw) => GroupedCode.Normalize(raw, Groups, GroupLength);
        public static string FormatTyped(string typed) => GroupedCode.FormatTyped(typed, Groups, GroupLength);

        public static readonly string InvalidMessage =
            Localizable.Text("That code isn't valid. Codes look like XXXX-XXXX.");
    }
}
