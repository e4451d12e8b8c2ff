using System;
using System.Security.Cryptography;
using System.Text;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Updates
{
    /// <summary>
    /// The customer end of the auto-update trust chain: an update archive is
    /// installed ONLY after verifying the publisher's RSA-SHA256 signature over
    /// the release's platform + version + file hash — SHA-256 alone proves
    /// integrity only against the same server that serves the archive.
    ///
    /// The signed <see cref="Statement"/> must be byte-identical to the one the
    /// publishing side computes. Verification reads an RSA SubjectPublicKeyInfo
    /// PEM — no openssl, no .NET-version-dependent convenience API.
    /// </summary>
    public static class ReleaseSignature
    {
        private const string PemHeader = "-----BEGIN PUBLIC KEY-----";
        private const string PemFooter = "-----END PUBLIC KEY-----";

        /// <summary>A signature is only as strong as its key — never verify with
        /// a trivially short one.</summary>
        private const int MinimumKeyBits = 2048;

        private const byte SequenceTag = 0x30;
        private const byte IntegerTag = 0x02;
        private const byte BitStringTag = 0x03;
        private const byte ObjectIdTag = 0x06;

        /// <summary>rsaEncryption (1.2.840.113549.1.1.1).</summary>
        private static readonly byte[] RsaEncryptionOid =
            { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

        public static string Statement(string platform, string version, string sha256Hex) =>
            $"zennelor-app-release-v1\nplatform:{platform}\nversion:{version}\nsha256:{sha256Hex.ToLowerInvariant()}\n";

        /// <summary>Verifies <paramref name="signatureBase64"/> over
        /// <paramref name="statement"/> with the RSA public key in PEM. A
        /// malformed signature is a verification failure; a key that is not a
        /// usable RSA public key throws <see cref="FormatException"/>.</summary>
        public static bool Verify(string publicKeyPem, string statement, string signatureBase64)
        {
            var key = ParsePublicKey(publicKeyPem);

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureBase64 ?? string.Empty);
            }
            catch (FormatException)
            {
                return false;
            }

            using var rsa = RSA.Create();
            rsa.ImportParameters(key);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(statement), signature,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>Throws <see cref="FormatException"/> for anything that is
        /// not a usable RSA public key.</summary>
        public static RSAParameters ParsePublicKey(string pem)
        {
            var body = pem ?? string.Empty;
            int start = body.IndexOf(PemHeader, StringComparison.Ordinal);
            int end = start < 0 ? -1 : body.IndexOf(PemFooter, start, StringComparison.Ordinal);
            if (start < 0 || end < 0)
                throw new FormatException("The release-signing key isn't a PEM public key.");

            var der = Convert.FromBase64String(StripWhitespace(body.Substring(start + PemHeader.Length, end - start - PemHeader.Length)));

            var spki = new DerReader(der).ReadNested(SequenceTag);
            var algorithm = spki.ReadNested(SequenceTag);
            if (!BytesEqual(algorithm.Read(ObjectIdTag), RsaEncryptionOid))
                throw new FormatException("The release-signing key isn't an RSA key.");

            var bitString = spki.Read(BitStringTag);
            if (bitString.Length < 2 || bitString[0] != 0)
                throw new FormatException("The release-signing key is malformed.");

            var rsaKey = new DerReader(bitString, 1).ReadNested(SequenceTag);
            var modulus = WithoutLeadingZeros(rsaKey.Read(IntegerTag));
            var exponent = WithoutLeadingZeros(rsaKey.Read(IntegerTag));

            if (modulus.Length * 8 < MinimumKeyBits)
                throw new FormatException($"The release-signing key is shorter than {MinimumKeyBits} bits.");

            return new RSAParameters { Modulus = modulus, Exponent = exponent };
        }

        private static string StripWhitespace(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>DER integers are signed — a 4096-bit modulus encodes as 513
        /// bytes with a leading zero. RSAParameters wants the raw unsigned
        /// magnitude.</summary>
        private static byte[] WithoutLeadingZeros(byte[] value)
        {
            int index = 0;
            while (index < value.Length - 1 && value[index] == 0) index++;
            var trimmed = new byte[value.Length - index];
            Array.Copy(value, index, trimmed, 0, trimmed.Length);
            return trimmed;
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
                if (left[i] != right[i]) return false;
            return true;
        }

        /// <summary>Minimal DER reader — enough for the fixed RSA SPKI layout,
        /// not a general ASN.1 parser.</summary>
        private sealed class DerReader
        {
            private readonly byte[] _data;
            private readonly int _end;
            private int _position;

            public DerReader(byte[] data, int start = 0) : this(data, start, data.Length) { }

            private DerReader(byte[] data, int start, int end)
            {
                _data = data;
                _position = start;
                _end = end;
            }

            public byte[] Read(byte expectedTag)
            {
                var (start, length) = ReadHeader(expectedTag);
                var value = new byte[length];
                Array.Copy(_data, start, value, 0, length);
                return value;
            }

            public DerReader ReadNested(byte expectedTag)
            {
                var (start, length) = ReadHeader(expectedTag);
                return new DerReader(_data, start, start + length);
            }

            private (int start, int length) ReadHeader(byte expectedTag)
            {
                if (_position >= _end || _data[_position] != expectedTag)
                    throw new FormatException("The release-signing key is malformed.");
                _position++;

                int length = ReadLength();
                if (length < 0 || length > _end - _position)
                    throw new FormatException("The release-signing key is malformed.");

                int start = _position;
                _position += length;
                return (start, length);
            }

            private int ReadLength()
            {
                if (_position >= _end) return -1;
                byte initial = _data[_position++];
                if (initial < 0x80) return initial;

                int count = initial & 0x7F;
                if (count == 0 || count > 3 || count > _end - _position) return -1;

                int length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | _data[_position++];
                return length;
            }
        }
    }
}
