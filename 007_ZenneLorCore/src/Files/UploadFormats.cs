/*
 * Sorts a file path into an upload kind by matching its extension against three fixed lowercase
 * lists. Both KindOf and IsFbx read the extension through ExtensionOf, so "Model.FBX" reads as
 * "fbx" and counts as a Model and as FBX.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelvoVo.ZenneLor.Core.Files
{
    /// <summary>
    /// The formats an upload may carry, plus the classification of a path by its extension.
    /// </summary>
    public static class UploadFormats
    {
        public static readonly IReadOnlyList<string> Images = new[] { "png", "jpg", "jpeg" };
        public static readonly IReadOnlyList<string> Videos = new[] { "mp4", "m4v", "mov", "webm" };
        public static readonly IReadOnlyList<string> Models = new[] { "glb", "gltf", "fbx" };

        public static bool IsFbx(string path)
        {
            return ExtensionOf(path) == "fbx";
        }

        private static string ExtensionOf(string path)
        {
            // A path without an extension gives "" and a null path gives null. Neither matches any
            // list, so KindOf returns Unsupported.
            return Path.GetExtension(path)?.TrimStart('.').ToLowerInvariant();
        }

        public static UploadKind KindOf(string path)
        {
            var extension = ExtensionOf(path);
            // The three lists share no entry, so the order of these checks never changes the
            // result.
            if (Images.Contains(extension)) return UploadKind.Image;
            if (Videos.Contains(extension)) return UploadKind.Video;
            if (Models.Contains(extension)) return UploadKind.Model;
            return UploadKind.Unsupported;
        }
    }
}
