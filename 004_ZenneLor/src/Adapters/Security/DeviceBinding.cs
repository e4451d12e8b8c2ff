using System;
using System.Security.Cryptography;
using System.Text;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Security
{
    /// <summary>
    /// This device's secret (32 random bytes, made once and kept in the key store), which seals the
    /// cached bundle keys, and its fingerprint, a short hash that names the bundle cache's scope.
    /// </summary>
    public static class DeviceBinding
    {
        private const string Key = "zennelor_device_secret";
        private const int SecretSize = 32;

        public static byte[] Resolve(ISecureKeyStore keyStore, ILogger logger)
        {
            try
            {
                byte[] stored = Convert.FromBase64String(keyStore.Get(Key) ?? "");
                if (stored.Length == SecretSize)
                {
                    return stored;
                }
            }
            catch (FormatException)
            {
                logger.LogWarning("[DeviceBinding] The stored device secret is unreadable; making a new one.");
            }

            byte[] secret = RandomNumberGenerator.GetBytes(SecretSize);
            if (!keyStore.Set(Key, Convert.ToBase64String(secret)))
            {
                logger.LogWarning("[DeviceBinding] Could not store the device secret; bundles cached now will not open after a restart.");
            }
            return secret;
        }

        /// <summary>16 hex characters of SHA-256 over a label and the secret; it does not reveal the secret.</summary>
        public static string Fingerprint(byte[] deviceSecret)
        {
            if (deviceSecret == null || deviceSecret.Length == 0)
            {
                return null;
            }
            byte[] label = Encoding.UTF8.GetBytes("zennelor-device-fingerprint:");
            var input = new byte[label.Length + deviceSecret.Length];
            label.CopyTo(input, 0);
            deviceSecret.CopyTo(input, label.Length);
            return Convert.ToHexString(SHA256.HashData(input), 0, 8).ToLowerInvariant();
        }
    }
}
