using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Licensing;

namespace VelvoVo.ZenneLor.Contracts.Security
{
    /// <summary>
    /// Resolves an asset bundle's CEK, in whichever wrap mode the grant says.
    /// </summary>
    public interface IBundleKeyProvider
    {
        /// <summary>
        /// Unwrap a CEK the API wrapped to us. Works for account and loan grants.
        /// Returns raw 32 bytes, never persisted.
        /// </summary>
        Task<Result<byte[]>> UnwrapGrantCekAsync(BundleGrantDto grant);
        /// <summary>
        /// Wrap a CEK for this device, for the local cache. The result is
        /// base64 for on-disk storage.
        /// </summary>
        Task<Result<string>> WrapCekForDeviceAsync(string bundleId, byte[] cek);
        /// <summary>
        /// Recover a locally-cached CEK — the offline path, no network.
        /// Distinguishes the two failure shapes because they mean opposite
        /// things: a corrupt/unwrappable entry should be re-downloaded, where a
        /// secret that won't come back should be left alone and the bundle
        /// reported as unavailable.
        /// </summary>
        Task<Result<byte[]>> UnwrapDeviceCekAsync(string bundleId, string wrappedCekBase64);
    }
}
