/*
 * Fetches image bytes by URL, reading a disk cache first and downloading over the network on a
 * miss. FetchAsync derives a cache file path from the URL, serves that file if it exists, and
 * otherwise downloads the bytes and writes them to the cache on success. Failures to create, read
 * or write the cache are only logged, so a broken cache just means every image is downloaded.
 * Download errors come back as failed results, not exceptions.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Media;
using UnityEngine;
using UnityEngine.Networking;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Media
{
    /// <summary>
    /// Unity-side <see cref="IImageLoader"/> backed by <see cref="UnityWebRequest"/>,
    /// with a file cache under the persistent data path. Each download constructs its
    /// own UnityWebRequest; the request is disposed on completion and failures are
    /// returned as failed results.
    /// </summary>
    public sealed class UnityImageLoader : IImageLoader
    {
        private readonly string _cacheDir;

        public UnityImageLoader()
        {
            // The folder sits under Unity's persistent data path; CreateDirectory does nothing if
            // the folder already exists.
            _cacheDir = Path.Combine(Application.persistentDataPath, "ImageCache");
            try { Directory.CreateDirectory(_cacheDir); }
            catch (System.Exception e)
            { Debug.LogWarning($"[{GetType().Name}] Failed to create cache dir '{_cacheDir}': {e.Message}"); }
        }

        public async Task<Result<byte[]>> FetchAsync(string url)
        {
            // Null, empty or whitespace URLs fail at once, before any disk or network work.
            if (string.IsNullOrWhiteSpace(url)) { return Result<byte[]>.Fail("Empty image URL."); }

            var cachePath = TryGetCachePath(url);

            // Cache hit — serve from disk
            if (cachePath != null && File.Exists(cachePath))
            {
                // A failed read is logged and falls through to a download, which then overwrites
                // the cache file.
                try
                {
                    var bytes = await File.ReadAllBytesAsync(cachePath);
                    return Result<byte[]>.Ok(bytes);
                }
                catch (System.Exception e)
                { Debug.LogWarning($"[{GetType().Name}] Cache read failed for '{cachePath}': {e.Message}"); }
            }

            // Cache miss — download from network
            var downloaded = await DownloadAsync(url);

            // Write to cache on success (best effort)
            if (downloaded.IsSuccess && cachePath != null) { TryWriteCache(cachePath, downloaded.Value); }

            return downloaded;
        }

        private string TryGetCachePath(string url)
        {
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)) { return null; }
            if (uri.IsFile) { return null; }
            var fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrEmpty(fileName)) { return null; }
            // The file name is the SHA-256 of the absolute URI plus the original extension, so
            // URLs that differ only in their query string are cached as separate files.
            return Path.Combine(_cacheDir, HashUrl(uri.AbsoluteUri) + Path.GetExtension(fileName));
        }

        private static string HashUrl(string url)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                var sb = new StringBuilder(hash.Length * 2);
                // The "x2" format writes two lowercase hex digits per byte, so the 32-byte hash
                // becomes a 64-character name.
                foreach (var b in hash) { sb.Append(b.ToString("x2")); }
                return sb.ToString();
            }
        }

        private static void TryWriteCache(string path, byte[] bytes)
        {
            try { File.WriteAllBytes(path, bytes); }
            catch (System.Exception e)
            { Debug.LogWarning($"[UnityImageLoader] Cache write failed for '{path}': {e.Message}"); }
        }

        private static Task<Result<byte[]>> DownloadAsync(string url)
        {
            var tcs = new TaskCompletionSource<Result<byte[]>>();
            var request = UnityWebRequest.Get(url);
            request.downloadHandler = new DownloadHandlerBuffer();
            var op = request.SendWebRequest();
            // The callback settles the task once, on both the success and failure paths, and the
            // finally block disposes the request only after its data has been read.
            op.completed += _ =>
            {
                try
                {
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        tcs.SetResult(Result<byte[]>.Fail(
                            $"HTTP {request.responseCode}: {request.error}"));
                        return;
                    }

                    tcs.SetResult(Result<byte[]>.Ok(request.downloadHandler.data));
                }
                finally { request.Dispose(); }
            };
            return tcs.Task;
        }
    }
}
