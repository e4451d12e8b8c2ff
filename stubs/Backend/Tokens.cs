// Stand-in for the ZenneLor backend: JWT-shaped HS256 access tokens, opaque refresh tokens, e-mail codes, signed links
// and bundle key wraps.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenneLor.Backend.StandIn;

sealed class Tokens
{
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    // Random per process: tokens and links die with the process.
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public string Access(Account account, bool admin, TimeSpan ttl)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var agreements = new JsonObject();
        foreach (var (document, version) in account.Agreements)
        {
            agreements[document] = version;
        }

        // Never a "tier" claim: the stand-in grants no access tier.
        var payload = new JsonObject
        {
            ["sub"] = account.Id,
            ["email"] = account.Email,
            ["iat"] = now,
            ["exp"] = now + (long)ttl.TotalSeconds,
            ["agreements"] = agreements,
        };
        if (admin)
        {
            payload["permissions"] = "admin";
        }

        string unsigned = Encode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Encode(payload.ToJsonString());
        return unsigned + "." + Sign(unsigned);
    }

    // The payload of an unexpired token this process signed; null for anything else.
    public JsonObject Read(string jwt)
    {
        string[] parts = (jwt ?? "").Split('.');
        if (parts.Length != 3 || !Verify(parts[0] + "." + parts[1], parts[2]))
        {
            return null;
        }

        try
        {
            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject;
            return payload?["exp"]?.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public string Sign(string text) => Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(text)));

    public bool Verify(string text, string signature) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Sign(text)), Encoding.UTF8.GetBytes(signature ?? ""));

    public static string Opaque() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    // XXXX-XXXX, the shape the client's EmailConfirmationCode / PasswordResetCode accept.
    public static string Code()
    {
        string code = RandomNumberGenerator.GetString(CodeAlphabet, 8);
        return code[..4] + "-" + code[4..];
    }

    public static bool SameCode(string expected, string given) => given != null && Compact(expected) == Compact(given);

    private static string Compact(string code) => new string(code.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();

    // A grant's wrapped_cek, as the client's BundleKeyProvider unwraps it: AES-256-GCM under
    // HKDF-SHA256(secret, info "zennelor-bundle:" + bundle id), base64(nonce | ciphertext | tag).
    public static string WrapCek(byte[] secret, string bundleId, byte[] cek)
    {
        byte[] key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, null, Encoding.UTF8.GetBytes("zennelor-bundle:" + bundleId));
        var wrapped = new byte[12 + cek.Length + 16];
        RandomNumberGenerator.Fill(wrapped.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(wrapped.AsSpan(0, 12), cek, wrapped.AsSpan(12, cek.Length), wrapped.AsSpan(12 + cek.Length));
        return Convert.ToBase64String(wrapped);
    }

    private static string Encode(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
}
