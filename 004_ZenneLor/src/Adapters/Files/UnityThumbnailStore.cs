using System;
using System.IO;
using System.Text.RegularExpressions;
using VelvoVo.ZenneLor.Contracts.Files;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Files
{
    public sealed class UnityThumbnailStore : IThumbnailStore
    {
        private static readonly Regex UnsafeChars = new Regex(@"[^A-Za-z0-9_-]+", RegexOptions.Compiled);

        private readonly string _root;

        public UnityThumbnailStore()
        {
            _root = Path.Combine(Application.persistentDataPath, "CampaignThumbs");
        }

        /// <summary>
        /// Writes the PNG and returns a file:// URL.
        /// Returns null on failure, so a failed capture never blocks saving the campaign itself.
        /// <para>
        /// <paramref name="keyHint"/> is mixed into the file name (<c>campaignKey-guid</c>)
        /// so a campaign's thumbnails are recognisable as its own at a glance. Optional —
        /// a blank hint writes a plain <c>{guid}.png</c>.
        /// </para>
        /// </summary>
        public string Save(byte[] png, string keyHint = null)
        {
            if (png == null || png.Length == 0) return null;
            try
            {
                Directory.CreateDirectory(_root);
                var prefix = Sanitize(keyHint);
                var name = string.Format("{0}{1:N}.png", prefix, Guid.NewGuid());
                var path = Path.Combine(_root, name);
                File.WriteAllBytes(path, png);
                return new Uri(path).AbsoluteUri;      // file:///.../CampaignThumbs/{prefix}{guid}.png
            }
            catch (Exception e)
            {
                Debug.LogWarning("[UnityThumbnailStore] Failed to save thumbnail: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reduces <paramref name="keyHint"/> to a short, filesystem-safe prefix: runs of
        /// anything outside <c>[A-Za-z0-9_-]</c> collapse to a single <c>-</c>, capped at 24
        /// chars, and a trailing <c>-</c> so the prefix reads as its own tag separate from the
        /// guid that follows it. A blank/whitespace-only hint returns <c>string.Empty</c>.
        /// </summary>
        private static string Sanitize(string keyHint)
        {
            if (string.IsNullOrWhiteSpace(keyHint)) return string.Empty;
            var cleaned = UnsafeChars.Replace(keyHint.Trim(), "-");
            if (cleaned.Length > 24) cleaned = cleaned.Substring(0, 24);
            return cleaned.Length == 0 ? string.Empty : cleaned + "-";
        }
    }
}
