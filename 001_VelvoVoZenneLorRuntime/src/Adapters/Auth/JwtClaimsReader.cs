/*
 * Reads claims from a JWT by decoding only its middle, dot-separated segment from base64url,
 * parsing it as JSON and pulling claims out by name; the signature is not checked. Every reader
 * goes through TryReadPayload, so a missing or malformed token gives null, or an empty dictionary
 * for agreements. String claims of another JSON type also give null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VelvoVo.ZenneLor.Contracts.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Auth
{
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

        public IReadOnlyDictionary<string, string> ReadAgreements(string jwt)
        {
            // Ordinal comparison keeps agreement names case-sensitive, matching the JSON property
            // names exactly.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var payload = TryReadPayload(jwt);
            // A missing agreements claim, or one that is not a JSON object, yields an empty
            // dictionary, never null.
            var agreements = payload?["agreements"] as JObject;
            if (agreements == null)
            {
                return result;
            }

            foreach (var property in agreements.Properties())
            {
                // Non-string values are skipped: {"terms":"v2","privacy":3} gives only terms.
                if (property.Value.Type == JTokenType.String)
                {
                    result[property.Name] = (string)property.Value;
                }
            }

            return result;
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
            var payload = TryReadPayload(jwt);
            var token = payload?["exp"];
            // exp must be a JSON number (integer or float); a string or any other type gives null.
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float))
            {
                return null;
            }

            try
            {
                // Seconds outside the range DateTimeOffset supports throw
                // ArgumentOutOfRangeException, which becomes null below.
                return DateTimeOffset.FromUnixTimeSeconds((long)token).UtcDateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Public and static so other code can read the raw payload object; any decoding or JSON
        /// error returns null through the catch-all.
        /// </summary>
        public static JObject TryReadPayload(string jwt)
        {
            if (string.IsNullOrWhiteSpace(jwt))
            {
                return null;
            }

            var segments = jwt.Split('.');
            // Only segment 1 is read, so a two-part "header.payload" string is accepted as well as
            // a full three-part token.
            if (segments.Length < 2)
            {
                return null;
            }

            try
            {
                var json = Base64UrlDecode(segments[1]);
                return JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadStringClaim(string jwt, string claim)
        {
            var payload = TryReadPayload(jwt);
            var token = payload?[claim];
            if (token == null)
            {
                return null;
            }

            // A claim such as "tier":3 returns null rather than "3".
            if (token.Type != JTokenType.String)
            {
                return null;
            }

            return (string)token;
        }

        private static string Base64UrlDecode(string segment)
        {
            // Converts the base64url alphabet to standard base64 and restores padding: a
            // 22-character segment has length % 4 == 2 and gets "=="; a remainder of 1 is invalid,
            // and the FromBase64String exception is caught in TryReadPayload.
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
