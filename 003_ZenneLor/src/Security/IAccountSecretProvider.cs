using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Security
{
    /// <summary>
    /// The user's CEK-wrapping secret, fetched for their own bundles
    /// (account-mode bundles). Holds the raw 32 bytes in memory for the
    /// session; never persisted — re-fetched on demand if evicted.
    /// Gated server-side on account-password auth, so the provider can't
    /// prefetch it.
    /// </summary>
    public interface IAccountSecretProvider
    {
        /// Raw bytes, fetched and cached on first call. The userId keys the
        /// cache so a logout or a login can clear the last account's entry.
        Task<Result<byte[]>> GetAsync(string userId);
        void Clear(string userId);
    }
}
