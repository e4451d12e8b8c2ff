using System;
using System.Collections.Generic;
using System.Text;
using VelvoVo.ZenneLor.Contracts.Auth;
using Newtonsoft.Json.Linq;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Auth
{
    /// <summary>
    /// Lector del payload (segunda sección) del JWT. Sólo decodifica; la
    /// firma no se verifica.
    /// </summary>
    public sealed class JwtClaimsReader : IJwtClaimsReader
    {
        public string ReadPermissions(string jwt)
        {
            return ReadStringClaim(jwt, "permissions");
        }

        public string ReadTier(string jwt)
        {
            return ReadStringClaim(jwt, "tier");
        }

        /// <summary>
        /// Reads the <c>agreements</c> claim: each agreement listed in the
        /// token, mapped to its string value. Empty when the claim is
        /// missing or the token is malformed.
        /// </summary>
        public IReadOnlyDictionary<string, string> ReadAgreements(string jwt)
        {
            var accepted = new Dictionary<string, string>(StringComparer.Ordinal);

            var raw = TryReadPayload(jwt)?["agreements"] as JObject;
            if (raw == null) return accepted;

            foreach (var property in raw.Properties())
            {
                if (property.Value.Type == JTokenType.String)
                    accepted[property.Name] = property.Value.ToString();
            }

            return accepted;
        }

        public string ReadEmail(string jwt)
        {
            return ReadStringClaim(jwt, "email");
        }

        public string ReadSubject(string jwt)
        {
            return ReadStringClaim(jwt, "sub");
        }

        public DateTime? ReadExpiry(string jwt)
        {
            var exp = TryReadPayload(jwt)?["exp"];
            if (exp == null || (exp.Type != JTokenType.Integer && exp.Type != JTokenType.Float))
                return null;

            try
            {
                return DateTimeOffset.FromUnixTimeSeconds((long)exp).UtcDateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes the JWT payload into a <see cref="JObject"/>. Null when the
        /// token is absent or malformed.
        /// </summary>
        public static JObject TryReadPayload(string jwt)
        {
            if (string.IsNullOrWhiteSpace(jwt)) return null;

            var segments = jwt.Split('.');
            if (segments.Length < 2) return null;

            try
            {
                return JObject.Parse(Base64UrlDecode(segments[1]));
            }
            catch
            {
                return null;
            }
        }

        private static string ReadStringClaim(string jwt, string claim)
        {
            var payload = TryReadPayload(jwt);
            var value = payload?[claim];
            if (value == null) return null;

            if (value.Type != JTokenType.String) return null;
            return value.ToString();
        }

        private static string Base64UrlDecode(string segment)
        {
            // JWTs use URL-safe base64 without padding.
            var padded = segment.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            var bytes = Convert.FromBase64String(padded);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
