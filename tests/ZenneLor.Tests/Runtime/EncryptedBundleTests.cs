/*
 * Checks the encrypted bundle container format and the loader's content-hash check.
 * FaesabFormat.WriteContainer seals a plaintext under a content key with a header, and
 * TryReadHeader splits the container into the header, the bytes passed as additional data and the
 * body, which TryOpenBody decrypts. The loader test wires EncryptedBundleLoader to in-memory
 * grant, key and download classes and to a fetcher that returns fixed container bytes. This lets
 * the loader's comparison of the grant's content hash run without a server.
 */
using System.Security.Cryptography;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Licensing;
using VelvoVo.ZenneLor.Contracts.Security;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using VelvoVo.ZenneLor.Runtime.Adapters.Security;
using Xunit;

namespace ZenneLor.Tests.Runtime;

public class EncryptedBundleTests
{
    /// <summary>
    /// A random 32-byte content key for each run; the container and every Keys method use this same
    /// array, so unwrapping always yields the key the container was sealed with.
    /// </summary>
    static readonly byte[] Cek = RandomNumberGenerator.GetBytes(32);
    static readonly byte[] Plain = "assets/zennelor/hat/iron_helm.prefab"u8.ToArray();

    /// <summary>
    /// The header says "account" wrap mode; the download test expects the cached copy to come back
    /// as "device", so the loader must rewrite this field.
    /// </summary>
    static FaesabHeader Header(string hash = null) =>
        new() { bundle_id = "b1", content_hash = hash, wrap_mode = "account", wrapped_cek = "w" };

    [Fact]
    public void A_container_reads_back_its_header_and_plaintext()
    {
        byte[] container = FaesabFormat.WriteContainer(Header(), Cek, Plain);

        Assert.True(FaesabFormat.TryReadHeader(container, out var header, out var aad, out var body));
        Assert.Equal("b1", header.bundle_id);
        Assert.True(FaesabFormat.TryOpenBody(Cek, body, aad, out var opened));
        Assert.Equal(Plain, opened);
    }

    [Fact]
    public void A_wrong_key_or_a_changed_header_does_not_open()
    {
        byte[] container = FaesabFormat.WriteContainer(Header(), Cek, Plain);

        // A fresh random key must fail to open the container, with no exception.
        Assert.False(FaesabFormat.TryOpenWireObject(RandomNumberGenerator.GetBytes(32), container, out _));
        // Flipping a single bit in the header, with the body untouched, must also stop the right
        // key from opening it.
        container[10 + 12] ^= 1; // a byte of the header's JSON
        Assert.False(FaesabFormat.TryOpenWireObject(Cek, container, out _));
    }

    [Fact]
    public async Task A_download_whose_content_hash_differs_from_the_grant_is_refused()
    {
        // The grant's hash is the lowercase hex SHA-256 of the plaintext, which is the form the
        // loader compares against.
        string rightHash = Convert.ToHexString(SHA256.HashData(Plain)).ToLowerInvariant();
        byte[] wire = FaesabFormat.WriteContainer(Header(rightHash), Cek, Plain);

        var good = await Loader(rightHash, wire).DownloadAsync("b1");
        // Sixty-four zeros cannot equal the real hash, so this grant disagrees with the same bytes
        // and the download must fail.
        var bad = await Loader(new string('0', 64), wire).DownloadAsync("b1");

        Assert.Equal(Plain, good.Value.Plaintext);
        // The container handed back for caching is a readable container whose header says
        // "device", which shows the key was rewrapped through WrapCekForDeviceAsync.
        Assert.True(FaesabFormat.TryReadHeader(good.Value.Container, out var cached, out _, out _));
        Assert.Equal("device", cached.wrap_mode);
        Assert.False(bad.IsSuccess);
    }

    /// <summary>
    /// The byte getter ignores the URL from Downloads and always returns the prepared container.
    /// </summary>
    static EncryptedBundleLoader Loader(string grantHash, byte[] wire) => new(
        new Grants(grantHash), new Keys(),
        new PresignedBundleFetcher(new Downloads(), _ => Task.FromResult(Result<byte[]>.Ok(wire)), new NullLogger()),
        new NullLogger());

    sealed class Grants(string hash) : IBundleGrantRepository
    {
        public Task<Result<BundleGrantDto>> GetGrantAsync(string bundleId) => Task.FromResult(
            Result<BundleGrantDto>.Ok(new BundleGrantDto { bundle_id = bundleId, content_hash = hash, wrapped_cek = "w", wrap_mode = "account" }));
        /// <summary>
        /// No test here redeems a loan, so any call fails loudly.
        /// </summary>
        public Task<Result<BundleGrantDto>> RedeemLoanAsync(string loanToken) => throw new NotSupportedException();
    }

    sealed class Keys : IBundleKeyProvider
    {
        /// <summary>
        /// Each call returns a fresh copy, so whatever the loader does to the returned array leaves
        /// the shared Cek intact.
        /// </summary>
        public Task<Result<byte[]>> UnwrapGrantCekAsync(BundleGrantDto grant) => Task.FromResult(Result<byte[]>.Ok((byte[])Cek.Clone()));
        public Task<Result<string>> WrapCekForDeviceAsync(string bundleId, byte[] cek) => Task.FromResult(Result<string>.Ok("device-wrapped"));
        public Task<Result<byte[]>> UnwrapDeviceCekAsync(string bundleId, string wrapped) => Task.FromResult(Result<byte[]>.Ok((byte[])Cek.Clone()));
    }

    sealed class Downloads : IBundleDownloadRepository
    {
        public Task<Result<BundleDownloadDto>> GetDownloadUrlAsync(string bundleId) =>
            Task.FromResult(Result<BundleDownloadDto>.Ok(new BundleDownloadDto { url = "http://127.0.0.1/b1" }));
    }
}
