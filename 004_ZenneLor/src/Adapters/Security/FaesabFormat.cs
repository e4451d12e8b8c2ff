using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Security
{
    /// <summary>
    /// The header of a <c>.faesab</c> container: which bundle it holds, the plaintext's
    /// SHA-256, and how its content key is wrapped.
    /// </summary>
    public sealed class FaesabHeader
    {
        public string bundle_id { get; set; }
        public string content_hash { get; set; }
        public string wrap_mode { get; set; }
        public string wrapped_cek { get; set; }
    }

    /// <summary>
    /// The encrypted bundle container, as downloaded and as cached: the magic <c>FAESAB</c>,
    /// a format byte, the header's length (4 bytes, little-endian) and its JSON, then the body,
    /// AES-256-GCM under the content key (12-byte nonce, ciphertext, 16-byte tag). Everything
    /// before the body is authenticated with it, so a changed header does not open.
    /// </summary>
    public static class FaesabFormat
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FAESAB");
        private const byte Version = 1;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int PrefixSize = 6 + 1 + 4;

        /// <summary>Opens an object as the server stores it: the same container, sealed with the granted key.</summary>
        public static bool TryOpenWireObject(byte[] cek, byte[] wireObject, out byte[] plaintext)
        {
            plaintext = null;
            return TryReadHeader(wireObject, out _, out byte[] aad, out byte[] body)
                && TryOpenBody(cek, body, aad, out plaintext);
        }

        public static byte[] WriteContainer(FaesabHeader header, byte[] cek, byte[] plaintext)
        {
            byte[] aad = HeaderBytes(header);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[TagSize];
            using (var gcm = new AesGcm(cek, TagSize))
            {
                gcm.Encrypt(nonce, plaintext, ciphertext, tag, aad);
            }

            var container = new byte[aad.Length + NonceSize + ciphertext.Length + TagSize];
            Buffer.BlockCopy(aad, 0, container, 0, aad.Length);
            Buffer.BlockCopy(nonce, 0, container, aad.Length, NonceSize);
            Buffer.BlockCopy(ciphertext, 0, container, aad.Length + NonceSize, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, container, container.Length - TagSize, TagSize);
            return container;
        }

        /// <summary>Splits a container into its header, the authenticated bytes before the body, and the body.</summary>
        public static bool TryReadHeader(byte[] container, out FaesabHeader header, out byte[] aad, out byte[] body)
        {
            header = null;
            aad = null;
            body = null;
            if (container == null || container.Length < PrefixSize
                || !container.AsSpan(0, Magic.Length).SequenceEqual(Magic) || container[Magic.Length] != Version)
                return false;

            int headerLength = BitConverter.ToInt32(container, Magic.Length + 1);
            int aadLength = PrefixSize + headerLength;
            if (headerLength < 0 || container.Length - aadLength < NonceSize + TagSize)
                return false;

            try
            {
                header = JsonConvert.DeserializeObject<FaesabHeader>(
                    Encoding.UTF8.GetString(container, PrefixSize, headerLength));
            }
            catch (JsonException)
            {
                return false;
            }
            if (header == null)
                return false;

            aad = container.AsSpan(0, aadLength).ToArray();
            body = container.AsSpan(aadLength).ToArray();
            return true;
        }

        public static bool TryOpenBody(byte[] cek, byte[] body, byte[] aad, out byte[] plaintext)
        {
            plaintext = null;
            if (cek == null || cek.Length != 32 || body == null || body.Length < NonceSize + TagSize)
                return false;

            var opened = new byte[body.Length - NonceSize - TagSize];
            try
            {
                using (var gcm = new AesGcm(cek, TagSize))
                {
                    gcm.Decrypt(body.AsSpan(0, NonceSize), body.AsSpan(NonceSize, opened.Length),
                        body.AsSpan(body.Length - TagSize), opened, aad);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
            plaintext = opened;
            return true;
        }

        /// <summary>Re-seals a container's body under a new header; fails when the old one does not authenticate.</summary>
        public static bool TryRewriteHeader(byte[] container, FaesabHeader header, byte[] cek, out byte[] rewritten)
        {
            rewritten = null;
            if (!TryReadHeader(container, out _, out byte[] aad, out byte[] body)
                || !TryOpenBody(cek, body, aad, out byte[] plaintext))
                return false;

            rewritten = WriteContainer(header, cek, plaintext);
            Array.Clear(plaintext, 0, plaintext.Length);
            return true;
        }

        private static byte[] HeaderBytes(FaesabHeader header)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header));
            var bytes = new byte[PrefixSize + json.Length];
            Buffer.BlockCopy(Magic, 0, bytes, 0, Magic.Length);
            bytes[Magic.Length] = Version;
            BitConverter.TryWriteBytes(bytes.AsSpan(Magic.Length + 1), json.Length);
            Buffer.BlockCopy(json, 0, bytes, PrefixSize, json.Length);
            return bytes;
        }
    }
}
