using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

/// <summary>
/// One file the tool can point at: an item awaiting review, or a prefab in the checkout.
/// </summary>
public sealed class AssetEntry
{
    public required string Key { get; init; }

    public required AssetKind Kind { get; init; }

    public required string Name { get; init; }

    /// <summary>Relative to the repository root (GameAssets/<c>&lt;folder&gt;</c>).</summary>
    public required string Path { get; init; }

    public required string Folder { get; init; }

    /// <summary>The folder the tool lists this prefab under (the first line of its <c>#ZENNELOR</c> comments); null when it has none.</summary>
    public string? ListedIn { get; init; }

    /// <summary>True when the checkout holds the file's real bytes. A binary can be materialised as bytes, a small placeholder, or just a pointer (nothing in the checkout); a plain file is always in the checkout.</summary>
    public bool InCheckout { get; init; }

    /// <summary>True when this copy has unsaved tool changes and isn't in the GameAssets folder yet. For a prefab these are its <c>#ZENNELOR</c> comments; for an item, differences in the browser (renaming it, say).</summary>
    public bool InWorkspace { get; init; }

    /// <summary>The name this prefab's server item points to, from its <c>#ZENNELOR BUNDLE</c> comment; null when it has none. Only prefab entries carry it.</summary>
    public string? BundleName { get; init; }

    /// <summary>The item inside an item review; null for a prefab.</summary>
    public ReviewItem? Item { get; init; }

    /// <summary>The DVC folder a prefab belongs to (null when it isn't in one). Only prefab entries carry it.</summary>
    public string? DvcFolder { get; init; }
}

/// <summary>
/// A folder under <c>GameAssets</c>, and what's inside it.
/// </summary>
public sealed class AssetFolder
{
    /// <summary>Relative to the repository root (GameAssets/<c>&lt;folder&gt;</c>).</summary>
    public required string Path { get; init; }

    public required string Name { get; init; }

    /// <summary>The <c>.dvc</c> pointer this folder is; null when it isn't one.</summary>
    public DvcPointer? Pointer { get; init; }

    /// <summary>True when the release is fetched in place, files and all.</summary>
    public bool IsPulled { get; init; }

    /// <summary>True when the folder belongs to this review and awaits moving into the GameAssets folder.</summary>
    public bool InWorkspace { get; init; }

    /// <summary>How this review's copy of the folder differs from the copy at the server; null when there's nothing to compare with.</summary>
    public FolderDivergence? Divergence { get; init; }

    /// <summary>True when this folder is one DVC release: it has a <see cref="Pointer"/>, or it is new to this review.</summary>
    public bool IsDvcFolder => Pointer is not null || Divergence?.State == FolderSyncState.New;

    public IReadOnlyList<AssetFolder> Folders { get; init; } = [];

    public IReadOnlyList<AssetEntry> Assets { get; init; } = [];
}

/// <summary>
/// The listed library: the folders listed so far, with what's inside, and a key to
/// look a file up by.
/// </summary>
public sealed class AssetLibraryIndex
{
    private readonly Dictionary<string, AssetEntry> _entries;
    private readonly Dictionary<string, AssetFolder> _folders;

    public AssetLibraryIndex(IReadOnlyList<AssetFolder>? top)
    {
        Top = top ?? [];
        _entries = new Dictionary<string, AssetEntry>(StringComparer.OrdinalIgnoreCase);
        _folders = new Dictionary<string, AssetFolder>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<AssetEntry>();
        Walk(Top, entries);
        Entries = entries;
    }

    /// <summary>The top-level folders under GameAssets.</summary>
    public IReadOnlyList<AssetFolder> Top { get; }

    /// <summary>Every file in the listed folders, each once.</summary>
    public IReadOnlyList<AssetEntry> Entries { get; }

    /// <summary>The file a key names, if listed.</summary>
    public AssetEntry? FindEntry(string key) => key is not null && _entries.TryGetValue(key, out var entry) ? entry : null;

    /// <summary>The folder a path names, if it has been listed.</summary>
    public AssetFolder? FindFolder(string path) => path is not null && _folders.TryGetValue(path, out var folder) ? folder : null;

    /// <summary>The DVC folder (nearest ancestor, itself included) a path falls inside.</summary>
    public AssetFolder? DvcFolderOf(string path)
    {
        for (var current = path; !string.IsNullOrEmpty(current); current = AssetPaths.ParentOf(current))
        {
            var folder = FindFolder(current);
            if (folder is not null && folder.IsDvcFolder)
            {
                return folder;
            }
        }
        return null;
    }

    /// <summary>The entry whose review item has this id, if listed.</summary>
    public AssetEntry? EntryOfItem(string itemId) => itemId is not null
        ? Entries.FirstOrDefault(entry => entry.Item?.Id == itemId)
        : null;

    private void Walk(IReadOnlyList<AssetFolder> folders, List<AssetEntry> entries)
    {
        foreach (var folder in folders)
        {
            _folders[folder.Path] = folder;
            foreach (var entry in folder.Assets)
            {
                _entries[entry.Key] = entry;
                entries.Add(entry);
            }
            Walk(folder.Folders, entries);
        }
    }

    public static readonly AssetLibraryIndex Empty = new([]);
}
