using System.Text.RegularExpressions;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Http
{
    /// <summary>
    /// Keeps credentials out of logged request and response bodies.
    ///
    /// Bodies sent to credential endpoints are withheld outright; any other
    /// body has its credential-like JSON fields masked.
    ///
    /// Pure string work, no Unity dependency.
    /// </summary>
    public static class LogRedaction
    {
        // Auth and product-key exchanges carry a credential on every call —
        // their BODIES are withheld outright.
        private static readonly string[] SensitivePathPrefixes =
        {
            "/v1/auth",
            "/v1/users/me/product-keys"
        };

        // Any JSON string field whose name reads like a credential is masked
        // wherever a body is logged.
        private static readonly Regex SensitiveFieldPattern = new Regex(
            "\"(?<field>[A-Za-z0-9_]*(password|passwd|token|secret|credential|cek|product_?key)[A-Za-z0-9_]*)\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"",
            RegexOptions.IgnoreCase);

        public static string Body(string path, string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            if (IsSensitivePath(path))
            {
                return $"({json.Length} bytes withheld — credential endpoint)";
            }

            return SensitiveFieldPattern.Replace(json, "\"${field}\":\"(redacted)\"");
        }

        public static bool IsSensitivePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            foreach (var prefix in SensitivePathPrefixes)
            {
                if (path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
