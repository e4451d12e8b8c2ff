using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Security;

/// <summary>
/// A per-account random 32 byte secret the device key wrap is keyed on, kept in the
/// OS secure store. Account-wrapped downloads never read it. Cleared with the session so
/// a different user on the same device cannot reach the previous account's device wraps.
/// </summary>
public interface IAccountSecretProvider
{
    Task<Result<byte[]>> GetAsync(string userId);

    void Clear(string userId);
}
