/*
 * Product keys are five groups of four characters that GroupedCode normalizes and formats using
 * these sizes.
 */
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth
{
    public static class ProductKey
    {
        public const int Groups = 5;
        public const int GroupLength = 4;
        /// <summary>
        /// Length is 5 * 4 = 20 and counts only key characters; the placeholder's four dashes make
        /// it 24 long.
        /// </summary>
        public const int Length = Groups * GroupLength;
        public const string Placeholder = "XXXX-XXXX-XXXX-XXXX-XXXX";

        public static string Normalize(string raw) => GroupedCode.Normalize(raw, Groups, GroupLength);
        public static string FormatTyped(string typed) => GroupedCode.FormatTyped(typed, Groups, GroupLength);

        public static readonly string InvalidMessage =
            Localizable.Text("That key isn't valid. Keys look like XXXX-XXXX-XXXX-XXXX-XXXX.");
    }
}
