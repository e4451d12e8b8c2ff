/*
 * Keeps the last fetched inventory as one JSON file per signed-in account, under the app's
 * persistent data folder. Load and Save both start with ResolvePath, which turns the access
 * token's subject claim into a file name, so neither works while signed out. Load reports every
 * problem as a failed Result. Save only logs a warning and never throws, so a failed write doesn't
 * reach the caller.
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
using UnityEngine;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Inventory
{
    /// <summary>
    /// The last inventory fetched, kept on the device so the next start can show
    /// it before the network answers.
    ///
    /// One file per account, so two people on one phone who both have a campaign
    /// with the same id don't open each other's item.
    /// </summary>
    public sealed class FileInventoryCache : IInventoryCache
    {
        /// <summary>
        /// Load refuses any file whose format differs from this, so raising it discards every cache
        /// written before.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// Only the first 16 of SHA-256's 32 digest bytes name the file, which gives 32 hex
        /// characters.
        /// </summary>
        private const int NameHashSize = 16;

        /// <summary>
        /// Newtonsoft uses these member names as the JSON property names, so renaming one stops
        /// existing files from loading.
        /// </summary>
        private sealed class CacheFile
        {
            public int format;
            public DateTime saved_utc;
            public List<InventoryItemDto> items;
        }

        private readonly ISessionTokenStore _sessionTokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;
        private readonly string _root;

        public FileInventoryCache(ISessionTokenStore sessionTokenStore, IJwtClaimsReader claimsReader, ILogger logger)
        {
            _sessionTokenStore = sessionTokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
            _root = Path.Combine(Application.persistentDataPath, "InventoryCache");
        }

        public Result<IReadOnlyList<InventoryItemDto>> Load()
        {
            var path = ResolvePath();
            if (!path.IsSuccess) return Result<IReadOnlyList<InventoryItemDto>>.Fail(path.Error);
            // A missing file is a failure rather than an empty list, so a saved empty inventory
            // still loads as Ok with no items.
            if (!File.Exists(path.Value)) return Result<IReadOnlyList<InventoryItemDto>>.Fail("No inventory has been saved on this device for this account.");

            try
            {
                var file = JsonConvert.DeserializeObject<CacheFile>(File.ReadAllText(path.Value));
                // A file holding only "null" deserializes to null, and a file without "items"
                // leaves the list null; both are refused.
                if (file == null || file.format != FormatVersion || file.items == null)
                {
                    return Result<IReadOnlyList<InventoryItemDto>>.Fail("The saved inventory is from another version of the app.");
                }
                return Result<IReadOnlyList<InventoryItemDto>>.Ok(file.items);
            }
            catch (Exception e)
            {
                return Result<IReadOnlyList<InventoryItemDto>>.Fail("The saved inventory could not be read: " + e.Message);
            }
        }

        public void Save(IReadOnlyList<InventoryItemDto> items)
        {
            var path = ResolvePath();
            if (!path.IsSuccess)
            {
                _logger.LogWarning("[InventoryCache] Not saved: " + path.Error);
                return;
            }

            // Write then swap. A power cut mid-write leaves the previous file intact
            // rather than a truncated one that no start could ever read.
            var temp = path.Value + ".tmp";
            try
            {
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every save is harmless.
                Directory.CreateDirectory(_root);
                var file = new CacheFile { format = FormatVersion, saved_utc = DateTime.UtcNow, items = new List<InventoryItemDto>(items) };
                File.WriteAllText(temp, JsonConvert.SerializeObject(file));
                // File.Replace needs an existing destination, so the first save for an account
                // moves the temp file into place instead.
                if (File.Exists(path.Value)) File.Replace(temp, path.Value, null);
                else File.Move(temp, path.Value);
            }
            catch (Exception e)
            {
                _logger.LogWarning("[InventoryCache] Not saved: " + e.Message);
            }
        }

        private Result<string> ResolvePath()
        {
            var subject = _claimsReader.ReadSubject(_sessionTokenStore.AccessToken);
            if (string.IsNullOrEmpty(subject)) return Result<string>.Fail("Not signed in — the inventory is saved per account.");

            using var hash = SHA256.Create();
            var digest = hash.ComputeHash(Encoding.UTF8.GetBytes(subject));
            var name = new StringBuilder(NameHashSize * 2);
            // Each byte becomes two lowercase hex digits (0x0a gives "0a"), so the name is 32
            // characters plus ".json" and never contains the subject itself.
            for (var i = 0; i < NameHashSize; i++) name.Append(digest[i].ToString("x2"));
            return Result<string>.Ok(Path.Combine(_root, name + ".json"));
        }
    }
}
