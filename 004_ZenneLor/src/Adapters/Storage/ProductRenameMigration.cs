using System;
using System.IO;
using VelvoVo.ZenneLor.Contracts.Logging;
using UnityEngine;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Storage
{
    /// <summary>
    /// The app was called Garvolin before it was ZenneLor, and Unity keeps each product's
    /// files in a folder named after it. Run once at start-up, before anything reads its
    /// files: whatever the old folder holds that the new one doesn't (saves, uploads,
    /// caches, the unprotected key store) is copied across, and the old folder is left as it is.
    /// </summary>
    public sealed class ProductRenameMigration
    {
        private const string FormerProductName = "Garvolin";
        private const string DoneMarker = ".product-rename-done";

        private readonly ILogger _logger;

        public ProductRenameMigration(ILogger logger)
        {
            _logger = logger;
        }

        public void Run()
        {
            string current = Application.persistentDataPath;
            string marker = Path.Combine(current, DoneMarker);
            string former = Path.Combine(Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar)) ?? current,
                FormerProductName);
            if (File.Exists(marker) || string.Equals(former, current, StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                if (Directory.Exists(former))
                {
                    int copied = CopyMissing(former, current);
                    _logger.Log($"[ProductRename] Copied {copied} file(s) from the {FormerProductName} folder.");
                }

                File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception e)
            {
                // Tried again at the next start; the old folder is untouched either way.
                _logger.LogWarning($"[ProductRename] Couldn't move the {FormerProductName} files: {e.Message}");
            }
        }

        private static int CopyMissing(string from, string to)
        {
            int copied = 0;
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                if (File.Exists(target))
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
                copied++;
            }
            return copied;
        }
    }
}
