/*
 * Scans launcher arguments for a token flag and returns the first non-blank value that follows
 * one, or null.
 */
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Auth
{
    public static class LauncherArgs
    {
        private const string XsollaName = "xsolla-login-token";
        private const string ManualFlag = "--token";

        public static string FindToken(IReadOnlyList<string> args)
        {
            if (args == null)
            {
                return null;
            }

            // Stopping one short keeps args[index + 1] in range, so a trailing flag with no value
            // is ignored.
            for (var index = 0; index < args.Count - 1; index++)
            {
                var flag = args[index];
                // Any leading '+' or '-' characters are trimmed, so "-xsolla-login-token" and
                // "+xsolla-login-token" both match, but "--token" must match exactly.
                var isToken = flag == ManualFlag || flag?.TrimStart('+', '-') == XsollaName;
                if (isToken && !string.IsNullOrWhiteSpace(args[index + 1]))
                {
                    return args[index + 1];
                }
            }

            return null;
        }
    }
}
