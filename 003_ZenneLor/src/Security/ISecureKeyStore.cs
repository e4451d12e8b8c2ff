namespace VelvoVo.ZenneLor.Contracts.Security;

/// <summary>
/// A tiny get/set/delete over the platform's encrypted key storage
/// (Windows DPAPI/Credential Manager, Keychain, Android Keystore) — for the
/// bundle device-wrap key and the offline grant + token stores.
/// </summary>
public interface ISecureKeyStore
{
    /// <summary>The stored value for <paramref name="key"/>, or null when absent or unreadable.</summary>
    string? Get(string key);

    /// <summary>Stores the value; returns whether it took.</summary>
    bool Set(string key, string value);

    void Delete(string key);
}
