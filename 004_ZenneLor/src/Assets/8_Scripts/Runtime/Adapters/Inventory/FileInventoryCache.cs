/*
 * Stores the signed-in account's inventory list as a JSON file on local storage and reads it back.
 * Load and Save both start with ResolvePath, which derives the file name from the access-token
 * subject, so either call fails or is skipped when no subject is present. Save writes a versioned
 * envelope to a temporary file and then swaps it in place, while Load rejects any file whose
 * format number differs from the current one. Load reports problems through a failed Result,
 * whereas Save only logs them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using Newtonsoft.Json;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Inventory
{
    /// <summary>
    /// Unity-side <see cref="IInventoryCache"/> writing one JSON file per account
    /// under Application.persistentDataPath. Local only and best-effort: failures are
    /// returned or logged, never thrown.
    /// </summary>
    public sealed class FileInventoryCache : IInventoryCache
    {
        /// <summary>On-disk envelope: a format version, a save timestamp and the items.</summary>
        private sealed class CacheFile
        {
            /// <summary>
            /// Compared with FormatVersion on load; any other value, including 0 from a file
            /// lacking this field, makes Load fail.
            /// </summary>
            public int format;
            /// <summary>
            /// Set on every save but never read back by Load.
            /// </summary>
            public DateTime saved_utc;
            public List<InventoryItemDto> items;
        }

        /// <summary>
        /// Changing this makes every existing cache file fail to load instead of being parsed under
        /// a different shape.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// Number of digest bytes kept for the file name; 16 bytes become 32 hex characters.
        /// </summary>
        private const int NameHashSize = 16;

        private readonly ISessionTokenStore _sessionTokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;
        private readonly string _root;

        public FileInventoryCache(
            ISessionTokenStore sessionTokenStore,
            IJwtClaimsReader claimsReader,
            ILogger logger)
        {
            _sessionTokenStore = sessionTokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
            // Files for every account share this one folder, and only the hashed file name keeps
            // them apart.
            _root = Path.Combine(UnityEngine.Application.persistentDataPath, "InventoryCache");
        }

        /// <inheritdoc/>
        public Result<IReadOnlyList<InventoryItemDto>> Load()
        {
            var pathResult = ResolvePath();
            if (!pathResult.IsSuccess)
            {
                return Result<IReadOnlyList<InventoryItemDto>>.Fail(pathResult.Error);
            }

            // A missing file yields a failure rather than an empty list, so an account that saved
            // an empty inventory can be told apart from one that never saved.
            if (!File.Exists(pathResult.Value))
            {
                return Result<IReadOnlyList<InventoryItemDto>>.Fail(
                    "No inventory has been saved on this device for this account.");
            }

            try
            {
                // Read and parse exceptions fall through to the catch below and become a failed
                // Result.
                var file = JsonConvert.DeserializeObject<CacheFile>(File.ReadAllText(pathResult.Value));
                if (file == null || file.format != FormatVersion || file.items == null)
                {
                    return Result<IReadOnlyList<InventoryItemDto>>.Fail(
                        "The saved inventory is from another version of the app.");
                }

                return Result<IReadOnlyList<InventoryItemDto>>.Ok(file.items);
            }
            catch (Exception e)
            {
                return Result<IReadOnlyList<InventoryItemDto>>.Fail(
                    $"The saved inventory could not be read: {e.Message}");
            }
        }

        /// <inheritdoc/>
        public void Save(IReadOnlyList<InventoryItemDto> items)
        {
            var pathResult = ResolvePath();
            if (!pathResult.IsSuccess)
            {
                _logger.LogWarning($"[InventoryCache] Not saved: {pathResult.Error}");
                return;
            }

            // The temporary file sits beside the target, and File.WriteAllText overwrites any
            // leftover one from an earlier failed save.
            var tempPath = pathResult.Value + ".tmp";
            try
            {
                // Has no effect when the folder already exists, so calling it on every save is
                // harmless.
                Directory.CreateDirectory(_root);
                var file = new CacheFile
                {
                    format = FormatVersion,
                    saved_utc = DateTime.UtcNow,
                    items = new List<InventoryItemDto>(items)
                };
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(file));
                // Atomic replace where one exists on the platform: a crash mid-write
                // must never leave a half-file that later fails to parse.
                if (File.Exists(pathResult.Value))
                {
                    // The null backup argument means the previous file is not kept anywhere.
                    File.Replace(tempPath, pathResult.Value, null);
                }
                else
                {
                    File.Move(tempPath, pathResult.Value);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[InventoryCache] Not saved: {e.Message}");
            }
        }

        /// <summary>
        /// The per-account cache file: a hash of the logged-in account's token subject
        /// — the subject itself is never placed on disk. Fails when nobody is logged
        /// in, because the cache must never be readable under another account.
        /// </summary>
        private Result<string> ResolvePath()
        {
            var subject = _claimsReader.ReadSubject(_sessionTokenStore.AccessToken);
            // Covers both a null and an empty subject from the claims reader.
            if (string.IsNullOrEmpty(subject))
            {
                return Result<string>.Fail(
                    "Not signed in — the inventory is saved per account.");
            }

            using (var sha = SHA256.Create())
            {
                // Only the first 16 of the 32 SHA-256 bytes are used, each as two lowercase hex
                // digits; for example, leading bytes 0x0A and 0xF3 start the name with "0af3",
                // giving 32 characters plus ".json", and the same subject always maps to the same
                // file.
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(subject));
                var sb = new StringBuilder(NameHashSize * 2);
                for (var i = 0; i < NameHashSize; i++)
                {
                    sb.Append(digest[i].ToString("x2"));
                }

                return Result<string>.Ok(Path.Combine(_root, sb + ".json"));
            }
        }
    }
}
