/*
 * Stores string secrets as one DPAPI-sealed file per key in a Secure folder under Unity's
 * persistent data path, readable only by the same Windows user. Each method maps the key to a path
 * through PathFor, which refuses names SecureKeyName rejects. File and DPAPI errors are logged and
 * returned as null, false or nothing at all.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;
using UnityEngine;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Security
{
    /// <summary>
    /// <see cref="ISecureKeyStore"/> on Windows: each secret is a file under the app's data
    /// folder, sealed with DPAPI for the current Windows user, so another account or machine
    /// cannot read it.
    /// </summary>
    public sealed class DpapiSecureKeyStore : ISecureKeyStore
    {
        /// <summary>
        /// Fixed extra input to Protect and Unprotect; files sealed with other entropy fail to
        /// unprotect, and Get returns null for them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("co.velvovo.zennelor");

        private readonly string _directory;
        private readonly ILogger _logger;

        public DpapiSecureKeyStore(ILogger logger)
        {
            _logger = logger;
            _directory = Path.Combine(Application.persistentDataPath, "Secure");
            try
            {
                Directory.CreateDirectory(_directory);
            }
            catch (Exception e)
            {
                // Only logged; later writes into the missing folder fail and Set returns false.
                _logger.LogWarning($"[DpapiSecureKeyStore] Failed to create '{_directory}': {e.Message}");
            }
        }

        public string Get(string key)
        {
            var path = PathFor(key);
            // An invalid key and a missing file both read as absent, which AccountSecretProvider
            // treats as a miss.
            if (path == null || !File.Exists(path))
                return null;

            try
            {
                byte[] sealedBytes = File.ReadAllBytes(path);
                // Decoded as UTF-8, the same encoding Set used before sealing.
                return Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception e)
            {
                // Covers a file sealed for another user or machine, or a damaged one.
                _logger.LogWarning($"[DpapiSecureKeyStore] Read failed for '{key}': {e.Message}");
                return null;
            }
        }

        public bool Set(string key, string value)
        {
            var path = PathFor(key);
            if (path == null)
                return false;

            // A null value deletes the entry; Delete only logs its own errors, so this path
            // returns true.
            if (value == null)
            {
                Delete(key);
                return true;
            }

            try
            {
                // WriteAllBytes replaces an existing file, so Set overwrites.
                File.WriteAllBytes(path, ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[DpapiSecureKeyStore] Write failed for '{key}': {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Deleting an absent key does nothing.
        /// </summary>
        public void Delete(string key)
        {
            var path = PathFor(key);
            if (path == null)
                return;

            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[DpapiSecureKeyStore] Delete failed for '{key}': {e.Message}");
            }
        }

        /// <summary>
        /// The key becomes the file name with ".dpapi" added; a rejected key gives null, which each
        /// caller treats as absent or as a failure.
        /// </summary>
        private string PathFor(string key)
        {
            if (!SecureKeyName.IsValid(key))
            {
                _logger.LogWarning($"[DpapiSecureKeyStore] Rejected key '{key}': letters, digits, '_' and '-' only.");
                return null;
            }

            return Path.Combine(_directory, key + ".dpapi");
        }
    }
}
