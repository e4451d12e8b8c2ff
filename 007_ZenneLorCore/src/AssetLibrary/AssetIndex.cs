/*
 * Builds and prunes trees of asset folders. TreeBuilder records each folder path with all its
 * ancestors and groups entries by the folder they are listed in. Build then turns that into sorted
 * AssetFolder trees, asking a caller-supplied function for each folder's pointer, pull and
 * divergence state. Filter walks an existing tree depth-first and keeps only entries that pass a
 * predicate. Helpers normalize registry folder paths and find the nearest ancestor that has a
 * pointer or divergence.
 */
using VelvoVo.ZenneLor.Contracts.Inventory;
using Newtonsoft.Json;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public static class AssetIndex
{
    public const string PrefabPrefix = "p:";

    public const string ModelPrefix = "m:";

    public const string ItemPrefix = "r:";

    /// <summary>
    /// A folder with no surviving subfolders or assets is dropped unless keepFolder returns true
    /// for it; a null keepFolder drops every such folder. A null folders list yields a new empty
    /// list.
    /// </summary>
    public static IReadOnlyList<AssetFolder> Filter(
        IReadOnlyList<AssetFolder>? folders,
        Func<AssetEntry, bool> keep,
        Func<AssetFolder, bool>? keepFolder)
    {
        var kept = new List<AssetFolder>();

        foreach (var folder in folders ?? [])
        {
            var subfolders = Filter(folder.Folders, keep, keepFolder);
            var assets = folder.Assets.Where(keep).ToList();

            if (subfolders.Count == 0 && assets.Count == 0 && keepFolder?.Invoke(folder) != true)
                continue;

            // If nothing below this folder was removed or replaced, the original object is reused
            // instead of being copied, so unchanged branches keep their identity.
            if (assets.Count == folder.Assets.Count && (ReferenceEquals(subfolders, folder.Folders) || subfolders.SequenceEqual(folder.Folders)))
            {
                kept.Add(folder);
                continue;
            }

            kept.Add(new AssetFolder
            {
                Path = folder.Path,
                Name = folder.Name,
                Pointer = folder.Pointer,
                IsPulled = folder.IsPulled,
                InWorkspace = folder.InWorkspace,
                Divergence = folder.Divergence,
                Folders = subfolders,
                Assets = assets,
            });
        }

        // Returns the caller's own list when every folder survived unchanged, so a caller can spot
        // a no-op filter by reference.
        return folders != null && kept.Count == folders.Count && kept.SequenceEqual(folders) ? folders : kept;
    }

    /// <summary>
    /// Example: "Assets\Art\" becomes "Assets/Art" and then "Art"; a bare "Assets" has no slash
    /// after trimming and is returned unchanged.
    /// </summary>
    internal static string NormalFolder(string registryPath)
    {
        var path = registryPath.Replace('\\', '/').Trim('/');
        return path.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) ? path["assets/".Length..] : path;
    }

    private static string? RegistryFolderOf(ReviewItem? item)
    {
        // Null, or a path that normalizes to empty (such as "/"), gives null.
        var folder = item?.AssetFolderPath is null ? null : NormalFolder(item.AssetFolderPath);
        return string.IsNullOrEmpty(folder) ? null : folder;
    }

    // The nearest folder above the path that has a pointer or a divergence; walk up until one is found.
    private static string? DvcFolderOf(string path, IReadOnlyDictionary<string, DvcPointer> pointers, IReadOnlyDictionary<string, FolderDivergence> divergences)
    {
        // The search starts at the parent, so the path itself is never checked. It stops once
        // ParentOf yields an empty string, so the root is never returned.
        for (var folder = AssetPaths.ParentOf(path); folder.Length > 0; folder = AssetPaths.ParentOf(folder))
        {
            if (pointers.ContainsKey(folder) || divergences.ContainsKey(folder))
                return folder;
        }

        return null;
    }

    private sealed class TreeBuilder
    {
        /// <summary>
        /// Maps each path to itself, so every later lookup returns the casing seen first.
        /// </summary>
        private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parent path to child paths; top-level folders are stored under the empty-string key.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _children = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<AssetEntry>> _entries = new(StringComparer.OrdinalIgnoreCase);

        public string Folder(string path)
        {
            // The empty path is the root and is never registered as a child.
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            if (_folders.TryGetValue(path, out var existing))
                return existing;

            _folders[path] = path;

            // Links each level to its parent on the way up. It stops at the first link that
            // already exists, because everything above it was added earlier.
            for (var child = path; child.Length > 0; child = AssetPaths.ParentOf(child))
            {
                var parent = AssetPaths.ParentOf(child);
                if (!_children.TryGetValue(parent, out var children))
                    _children[parent] = children = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (!children.Add(child))
                    break;
            }

            return path;
        }

        public void Add(AssetEntry entry)
        {
            // Entries with an empty ListedIn are filed under the root key.
            var folder = Folder(entry.ListedIn);
            if (!_entries.TryGetValue(folder, out var entries))
                _entries[folder] = entries = [];

            entries.Add(entry);
        }

        public IReadOnlyList<AssetFolder> Build(Func<string, FolderFacts> factsOf)
        {
            var top = Folders(string.Empty, factsOf);
            // Root-level entries are appended after the top folders as one unnamed folder.
            if (_entries.TryGetValue(string.Empty, out var atTop) && atTop.Count > 0)
                top.Add(new AssetFolder { Path = string.Empty, Name = string.Empty, Assets = Sorted(atTop) });

            return top;
        }

        private List<AssetFolder> Folders(string parent, Func<string, FolderFacts> factsOf)
        {
            if (!_children.TryGetValue(parent, out var children))
                return [];

            // Siblings are ordered by their last name segment, case-insensitively. factsOf is
            // called once per folder while the subtree is built.
            return children.OrderBy(AssetPaths.NameOf, StringComparer.OrdinalIgnoreCase).Select(path =>
            {
                var facts = factsOf(path);

                return new AssetFolder
                {
                    Path = path,
                    Name = AssetPaths.NameOf(path),
                    Pointer = facts.Pointer,
                    IsPulled = facts.IsPulled,
                    InWorkspace = facts.InWorkspace,
                    Divergence = facts.Divergence,
                    Folders = Folders(path, factsOf),
                    Assets = _entries.TryGetValue(path, out var entries) ? Sorted(entries) : [],
                };
            }).ToList();
        }

        /// <summary>
        /// Groups entries by Kind, then orders by name, ignoring case.
        /// </summary>
        private static IReadOnlyList<AssetEntry> Sorted(IEnumerable<AssetEntry> entries)
        {
            return entries
                .OrderBy(entry => entry.Kind)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    private sealed class FolderFacts
    {
        public DvcPointer? Pointer;
        public bool IsPulled;
        public bool InWorkspace;
        public FolderDivergence? Divergence;
    }
}
