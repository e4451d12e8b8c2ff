using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Licensing;

namespace VelvoVo.ZenneLor.Contracts.Security;

/// <summary>
/// Unwraps a grant's CEK for the three wrap modes, failing where it cannot, so callers
/// can tell "failed" from "unlocked".
/// </summary>
public interface IBundleKeyProvider
{
    Task<Result<byte[]>> UnwrapGrantCekAsync(BundleGrantDto grant);

    Task<Result<string>> WrapCekForDeviceAsync(string bundleId, byte[] cek);

    Task<Result<byte[]>> UnwrapDeviceCekAsync(string bundleId, string wrappedCekBase64);
}
