using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Core.AssetEditing;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{

    /// <summary>
    /// A prefab found in a scan.
    /// </summary>
    public sealed class ScannedPrefab
    {
        public string Path { get; init; }

        /// <summary>The bundle the prefab asks to ship in, as its importer says.</summary>
        public string? BundleName { get; init; }
    }

    /// <summary>
    /// Everything the manager knows about a checkout, walked once.
    /// </summary>
    
    public sealed class LibraryScan
    {
        public string Root { get; init; }

        /// <summary>
        /// Every file under Root, as a path relative to it, in the order the files are listed.
        /// </summary>
        
        public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
        public IReadOnlyList<ScannedPrefab> Prefabs { get; init; } = Array.Empty<ScannedPrefab>();
        public IReadOnlyList<string> Models { get; init; } = Array.Empty<string>();
        public IReadOnlyList<DvcPointer> Pointers { get; init; } = Array.Empty<DvcPointer>();

        public static LibraryScan Empty(string root) => new() { Root = root };
    }

    /// <summary>
    /// Walks a checkout and says what is in it.
    /// </summary>
    
    public static class LibraryScanner
    {
        public const string PrefabExtension = ".prefab";

        private static readonly Regex BundleNamePattern = new(@"^\s*assetBundleName:[ \t]*(?<name>[^\r\n]*)\r?$", RegexOptions.Multiline | RegexOptions.Compiled);

        //  Model file extensions.
        private static readonly HashSet<string> ModelExtensions = new(StringComparer.OrdinalIgnoreCase) { ".fbx", ".glb" };

        //  Files that come with a checkout, not with the project: git's and DVC's own
        //  bookkeeping and the desktop's own scratch.
        private static readonly HashSet<string> RepositoryFiles = new(StringComparer.OrdinalIgnoreCase)
        {
            ".gitignore", ".gitattributes", ".gitkeep", ".dvcignore",
            ".DS_Store", "Thumbs.db", "desktop.ini"
        };

        /// <summary>
        /// Walks a checkout
        /// </summary>
        
        public static LibraryScan Scan(ISourceFiles files, string root, bool readPointers)
        {
            if (string.IsNullOrEmpty(root)) return LibraryScan.Empty(root);

            var list      = files.ListFiles(root);
            var prefabs   = new List<ScannedPrefab>();
            var models    = new List<string>();
            var pointers  = new List<DvcPointer>();

            foreach (var file in list)
            {
                var extension = SourceAssets.ExtensionOf(file);

                if (string.Equals(extension, PrefabExtension, StringComparison.OrdinalIgnoreCase))
                {
                    prefabs.Add(new ScannedPrefab { Path = file, BundleName = BundleNameOf(files.ReadText(SourceAssets.Join(root, file + ".meta"))) });
                }
                else if (ModelExtensions.Contains(extension))
                {
                    models.Add(file);
                }
                else if (readPointers && string.Equals(extension, DvcFiles.PointerExtension, StringComparison.OrdinalIgnoreCase))
                {
                    var pointer = DvcFiles.ParsePointer(file, files.ReadText(SourceAssets.Join(root, file)));
                    if (pointer != null) pointers.Add(pointer);
                }
            }

            return new LibraryScan
            {
                Root = root,
                Files = list,
                Prefabs = prefabs,
                Models = models,
                Pointers = pointers
            };
        }

        /// <summary>
        /// The bundle a prefab's meta file asks to ship in.
        /// </summary>
        
        public static string? BundleNameOf(string? metaText)
        {
            if (string.IsNullOrEmpty(metaText)) return null;

            var match = BundleNamePattern.Match(metaText!);
            return match.Success ? AssetLinks.NormalBundleName(match.Groups["name"].Value) : null;
        }

        /// <summary>
        /// Whether a file is compared against the checkout: not a DVC pointer,
        /// not code, and not a checkout's own bookkeeping.
        /// </summary>
        
        public static bool IsSynced(string file)
            => !string.Equals(SourceAssets.ExtensionOf(file), DvcFiles.PointerExtension, StringComparison.OrdinalIgnoreCase)
            && !SourceAssets.IsCode(file) && !IsRepositoryFile(file);

        public static bool IsRepositoryFile(string file) => RepositoryFiles.Contains(AssetPaths.NameOf(file));
    }
}
