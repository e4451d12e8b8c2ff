/*
 * Keeps each secret as a plain text file named after its key in a "Secure" folder under Unity's
 * persistent data path. Get, Set and Delete all go through PathFor, which turns a key into a file
 * path or rejects it. Every I/O error is caught and logged, so callers see a failure only as a
 * null from Get or false from Set.
 */
using System;
using System.IO;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;
using UnityEngine;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Security
{
    /// <summary>
    /// Last-resort <see cref="ISecureKeyStore"/> for platforms with no OS
    /// keystore.
    ///
    /// This writes UNENCRYPTED text files: it is NOT a secure-key store and must
    /// not be used to hold anything a user or the platform would not accept on
    /// disk in plain form.
    /// </summary>
    public sealed class UnprotectedFileKeyStore : ISecureKeyStore
    {
        private readonly string _directory;
        private readonly ILogger _logger;

        public UnprotectedFileKeyStore(ILogger logger)
        {
            _logger = logger;
            _directory = Path.Combine(Application.persistentDataPath, "Secure");

            _logger.LogWarning(
                $"[UnprotectedFileKeyStore] No OS keystore for {Application.platform}. " +
                "Secrets will be stored UNENCRYPTED on disk. Not suitable for release.");

            // A failure here is only logged; later reads and writes in the missing folder then
            // fail and are caught one by one.
            try
            {
                Directory.CreateDirectory(_directory);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[UnprotectedFileKeyStore] Failed to create '{_directory}': {e.Message}");
            }
        }

        public string Get(string key)
        {
            var path = PathFor(key);
            // A rejected key and an absent file both give null, so callers cannot tell them apart.
            if (path == null || !File.Exists(path))
                return null;

            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[UnprotectedFileKeyStore] Read failed for '{key}': {e.Message}");
                return null;
            }
        }

        public bool Set(string key, string value)
        {
            var path = PathFor(key);
            if (path == null)
                return false;

            // A null value means "remove the entry", and true is returned whether or not a file
            // existed.
            if (value == null)
            {
                Delete(key);
                return true;
            }

            try
            {
                // The warning is logged on every write, not only the first.
                _logger.LogWarning($"[UnprotectedFileKeyStore] Storing '{key}' UNENCRYPTED at '{path}'.");
                File.WriteAllText(path, value);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[UnprotectedFileKeyStore] Write failed for '{key}': {e.Message}");
                return false;
            }
        }

        public void Delete(string key)
        {
            var path = PathFor(key);
            if (path == null)
                return;

            try
            {
                // The existence check makes deleting an absent key a quiet no-op.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[UnprotectedFileKeyStore] Delete failed for '{key}': {e.Message}");
            }
        }

        private string PathFor(string key)
        {
            // Validation runs before combining so a key cannot reach outside the folder; key
            // "token" becomes "<persistentDataPath>/Secure/token.txt".
            if (!SecureKeyName.IsValid(key))
            {
                _logger.LogWarning($"[UnprotectedFileKeyStore] Rejected key '{key}': letters, digits, '_' and '-' only.");
                return null;
            }

            return Path.Combine(_directory, key + ".txt");
        }
    }
}
