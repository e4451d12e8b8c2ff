/*
 * Saves PNG thumbnail bytes under CampaignThumbs in the persistent data path and returns their
 * file URI, or null when the bytes are null or empty or writing throws. Each name joins a cleaned
 * key hint to a fresh GUID, so saves sharing a hint never collide.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using VelvoVo.ZenneLor.Contracts.Files;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Files
{
    public sealed class UnityThumbnailStore : IThumbnailStore
    {
        private static readonly Regex UnsafeChars = new("[^A-Za-z0-9_-]+", RegexOptions.Compiled);
        private readonly string _root;

        public UnityThumbnailStore()
        {
            _root = Path.Combine(Application.persistentDataPath, "CampaignThumbs");
        }

        public string Save(byte[] png, string keyHint = null)
        {
            if (png == null || png.Length == 0) return null;
            try
            {
                Directory.CreateDirectory(_root);
                var name = Sanitize(keyHint) + $"{Guid.NewGuid():N}.png";
                var path = Path.Combine(_root, name);
                File.WriteAllBytes(path, png);
                return new Uri(path).AbsoluteUri;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[UnityThumbnailStore] Failed to save thumbnail: {e.Message}");
                return null;
            }
        }

        private static string Sanitize(string keyHint)
        {
            if (string.IsNullOrWhiteSpace(keyHint)) return string.Empty;
            // Each run of characters outside letters, digits, '_' and '-' becomes one '-': "
            // Summer Sale! " trims to "Summer Sale!", becomes "Summer-Sale-", then gains a
            // trailing '-' before the GUID.
            var cleaned = UnsafeChars.Replace(keyHint.Trim(), "-");
            if (cleaned.Length > 24) cleaned = cleaned.Substring(0, 24);
            return cleaned.Length == 0 ? string.Empty : cleaned + "-";
        }
    }
}
