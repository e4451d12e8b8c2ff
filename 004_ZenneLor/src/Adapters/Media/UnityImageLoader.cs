using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Media;
using UnityEngine;
using VelvoVo.ZenneLor.Runtime.Adapters.Http;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Media
{
    /// <summary>
    /// Fetches image bytes from remote URLs and caches them to disk, so repeated loads
    /// (library thumbnails, detail popups) don't re-download. Cache files are keyed by
    /// a hash of the full URL followed by its original filename, so Photo_01.jpg stays recognisable on disk.
    /// </summary>
    public sealed class UnityImageLoader : IImageLoader
    {
        private readonly string _cacheDir;

        public UnityImageLoader()
        {
            _cacheDir = Path.Combine(Application.persistentDataPath, "ImageCache");
            try { Directory.CreateDirectory(_cacheDir); }
            catch (Exception e) { Debug.LogWarning($"[UnityImageLoader] Failed to create cache dir '{_cacheDir}': {e.Message}"); }
        }

        public async Task<Result<byte[]>> FetchAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) { return Result<byte[]>.Fail("Empty image URL."); }

            string cachePath = TryGetCachePath(url);
            if (cachePath != null && File.Exists(cachePath))
            {
                try { return Result<byte[]>.Ok(await File.ReadAllBytesAsync(cachePath)); }
                catch (Exception e) { Debug.LogWarning($"[UnityImageLoader] Cache read failed for '{cachePath}': {e.Message}"); }
            }

            Result<byte[]> network = await UnityHttpBytes.GetAsync(url);
            if (network.IsSuccess && cachePath != null) { TryWriteCache(cachePath, network.Value); }
            return network;
        }

        /// <summary>
        /// Returns the cache file path for a URL, or null if the URL isn't a cacheable
        /// remote file (e.g. file:// URLs, which are already local on disk).
        /// </summary>
        private string TryGetCachePath(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) { return null; }
            if (uri.IsFile) { return null; }

            string fileName = Path.GetFileName(uri.LocalPath);
            return string.IsNullOrEmpty(fileName) ? null : Path.Combine(_cacheDir, HashUrl(url) + "_" + fileName);
        }

        private static string HashUrl(string url)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "");
            }
        }

        private static void TryWriteCache(string path, byte[] bytes)
        {
            try { File.WriteAllBytes(path, bytes); }
            catch (Exception e) { Debug.LogWarning($"[UnityImageLoader] Cache write failed for '{path}': {e.Message}"); }
        }
    }
}
