using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Core.AssetEditing;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

/// <summary>One file of a pointer, or of its folder's workspace copy, with the two states compared.</summary>
public sealed class DvcFileComparison
{
    /// <summary>Relative to the folder, as DVC lists it.</summary>
    public string Path { get; init; }

    public DvcFileState State { get; init; }

    /// <summary>The asset itself matches; only its <c>.meta</c> differs.</summary>
    public bool MetaOnly { get; init; }

    public DvcPushState Push { get; init; }

    /// <summary>False only for a working-copy file the pointer does not know.</summary>
    public bool InDvc => State != DvcFileState.OnlyInWorkspace;

    public bool InWorkspace => State != DvcFileState.OnlyInDvc;
}

/// <summary>
/// Compares what a DVC pointer says a folder contains with the folder's own workspace
/// copy. The pointer is <c>md5: &lt;hash&gt;.dir</c> ,a <i>directory</i> hash, which is
/// not the hash of any one file, so DVC's per-file MD5s come from the manifest it
/// recorded.
/// </summary>
public sealed class DvcFolderComparison
{
    /// <summary>Assets-relative.</summary>
    public string Folder { get; init; }

    public DvcPointer Pointer { get; init; }

    /// <summary>The folder has no pointer, or the pointer's manifest was read.</summary>
    public bool HasRecord { get; init; }

    /// <summary>Every file the manifest lists is in the checkout.</summary>
    public bool IsComplete { get; init; }

    /// <summary>The workspace copy holds at least one listed file.</summary>
    public bool HasWorkingCopy { get; init; }

    /// <summary>
    /// How many checkout files <c>dvc push</c> still has to upload: all of them when the
    /// folder has no pointer, those missing from the manifest or differing from it
    /// otherwise, and 0 when the manifest could not be read.
    /// </summary>
    public int ToPush { get; init; }

    public int OnlyInDvc => Files.Count(file => file.State == DvcFileState.OnlyInDvc);

    public int OnlyInWorkspace => Files.Count(file => file.State == DvcFileState.OnlyInWorkspace);

    public int Differ => Files.Count(file => file.State == DvcFileState.Differs);

    public int Same => Files.Count(file => file.State == DvcFileState.Same);

    /// <summary>
    /// Every file in the checkout, the manifest or the workspace copy, ordered by path.
    /// A <c>.meta</c> whose asset or folder is listed too is compared with it rather
    /// than shown on its own.
    /// </summary>
    public IReadOnlyList<DvcFileComparison> Files { get; init; } = Array.Empty<DvcFileComparison>();

    public DvcFileComparison Find(string path)
    => path == null ? null : Files.FirstOrDefault(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when <paramref name="path"/> names a folder with something under it.</summary>
    public bool IsFolder(string path) => !string.IsNullOrEmpty(path) && Under(path).Any();

    public IEnumerable<DvcFileComparison> Under(string folder)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return Files;
        }

        string prefix = folder.Trim('/') + "/";

        return Files.Where(file => file.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Folds a pointer's per-file hashes and a workspace folder's contents into one list and
/// tags each entry with how the two differ.
/// </summary>
public static class DvcFolderComparer
{
    private const string MetaExtension = ".meta";

    /// <param name="manifest">The pointer's listing keyed by folder-relative path; null when the DVC cache has none.</param>
    /// <param name="checkoutMd5">The hash of a checkout file.</param>
    /// <param name="workspaceMd5">The hash of a workspace file.</param>
    public static DvcFolderComparison Compare(
        string folder,
        DvcPointer pointer,
        IReadOnlyCollection<string> checkoutFiles,
        IReadOnlyCollection<string> workspaceFiles,
        IReadOnlyDictionary<string, string> manifest,
        Func<string, string> checkoutMd5,
        Func<string, string> workspaceMd5)
    {
        bool tracked = pointer != null;
        IReadOnlyDictionary<string, string> record = tracked ? manifest : null;

        HashSet<string> checkout = new((checkoutFiles ?? Array.Empty<string>()).Where(IsListed), StringComparer.OrdinalIgnoreCase);
        HashSet<string> workspace = new((workspaceFiles ?? Array.Empty<string>()).Where(IsListed), StringComparer.OrdinalIgnoreCase);
        HashSet<string> listedPaths = new((record?.Keys ?? Enumerable.Empty<string>()).Where(IsListed), StringComparer.OrdinalIgnoreCase);

        string DvcMd5(string path) => checkout.Contains(path) ? checkoutMd5?.Invoke(path) : record != null && record.TryGetValue(path, out string md5) ? md5 : null;

        HashSet<string> all = new(checkout, StringComparer.OrdinalIgnoreCase);
        all.UnionWith(listedPaths);

        HashSet<string> together = new(all, StringComparer.OrdinalIgnoreCase);
        together.UnionWith(workspace);

        HashSet<string> folders = FoldersOf(together);
        List<DvcFileComparison> comparisons = new();
        foreach (string path in together.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            if (IsFoldedMeta(path, together, folders))
            {
                continue;
            }

            string meta = path + MetaExtension;
            bool inDvc = all.Contains(path);
            bool inWorkspace = workspace.Contains(path);
            DvcFileState state = (inDvc, inWorkspace) switch
            {
                (true, true) => DvcFileState.Same,
                (true, false) => DvcFileState.OnlyInDvc,
                _ => DvcFileState.OnlyInWorkspace,
            };

            bool metaOnly = false;
            if (state == DvcFileState.Same)
            {
                bool assetsMatch = SameMd5(DvcMd5(path), workspaceMd5?.Invoke(path));
                bool metasMatch = all.Contains(meta) == workspace.Contains(meta)
                    && (!all.Contains(meta) || SameMd5(DvcMd5(meta), workspaceMd5?.Invoke(meta)));
                if (!assetsMatch || !metasMatch)
                {
                    (state, metaOnly) = (DvcFileState.Differs, assetsMatch);
                }
            }

            comparisons.Add(new DvcFileComparison
            {
                Path = path,
                State = state,
                MetaOnly = metaOnly,
                Push = inDvc ? PushStateOf(path, IsMeta(path) ? null : meta, tracked, record, checkout, checkoutMd5) : DvcPushState.Unknown,
            });
        }

        return new DvcFolderComparison
        {
            Folder = folder,
            Pointer = pointer,
            HasRecord = !tracked || record != null,
            IsComplete = !tracked || (record != null && record.Keys.All(path => checkoutFiles?.Contains(path, StringComparer.OrdinalIgnoreCase) == true)),
            HasWorkingCopy = workspace.Count > 0,
            Files = comparisons,
            ToPush = ToPush(tracked, record, checkout, checkoutMd5),
        };
    }

    /// <summary>
    /// A path the comparison reports on: neither one of the repository's own bookkeeping
    /// files nor a DVC pointer file.
    /// </summary>
    public static bool IsListed(string path)
        => !string.IsNullOrEmpty(path)
            && !LibraryScanner.IsRepositoryFile(path)
            && !string.Equals(SourceAssets.ExtensionOf(path), DvcFiles.PointerExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The <c>.meta</c> files of a path's enclosing folders, root-first.
    /// </summary>
    public static IReadOnlyList<string> FolderMetasOf(string path)
    {
        List<string> metas = new();
        string folder = AssetPaths.ParentOf(path);
        while (folder.Length > 0)
        {
            metas.Insert(0, folder + MetaExtension);
            folder = AssetPaths.ParentOf(folder);
        }

        return metas;
    }

    private static bool IsMeta(string path) => path.EndsWith(MetaExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A <c>.meta</c> whose asset or folder is listed itself, so it is compared with that
    /// entry rather than as its own content.
    /// </summary>
    private static bool IsFoldedMeta(string path, ISet<string> all, ISet<string> folders)
    {
        if (!IsMeta(path))
        {
            return false;
        }

        string folder = path[..^MetaExtension.Length];

        return all.Contains(folder) || folders.Contains(folder);
    }

    /// <summary>Every folder a path passes through.</summary>
    private static HashSet<string> FoldersOf(IEnumerable<string> files)
    {
        HashSet<string> folders = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in files)
        {
            for (string folder = AssetPaths.ParentOf(path); folder.Length > 0 && folders.Add(folder); folder = AssetPaths.ParentOf(folder))
            {
            }
        }

        return folders;
    }

    private static DvcPushState PushStateOf(string path, string meta, bool tracked, IReadOnlyDictionary<string, string> record, ISet<string> checkout, Func<string, string> checkoutMd5)
    {
        if (!checkout.Contains(path))
        {
            return record != null && record.ContainsKey(path) ? DvcPushState.NotHere : DvcPushState.Unknown;
        }

        if (!tracked)
        {
            return DvcPushState.NotPushed;
        }

        if (record == null)
        {
            return DvcPushState.Unknown;
        }

        return AsRecorded(path, record, checkout, checkoutMd5) && (meta == null || AsRecorded(meta, record, checkout, checkoutMd5))
            ? DvcPushState.Pushed
            : DvcPushState.NotPushed;
    }

    private static bool AsRecorded(string path, IReadOnlyDictionary<string, string> record, ISet<string> checkout, Func<string, string> checkoutMd5)
    {
        bool inFolder = checkout.Contains(path);
        bool inDvc = record.TryGetValue(path, out string md5);

        return inFolder && inDvc ? SameMd5(checkoutMd5?.Invoke(path), md5) : inFolder == inDvc;
    }

    private static int ToPush(bool tracked, IReadOnlyDictionary<string, string> record, ISet<string> checkout, Func<string, string> checkoutMd5)
    => !tracked ? checkout.Count : record == null ? 0 : checkout.Count(path => !record.TryGetValue(path, out string md5) || !SameMd5(checkoutMd5?.Invoke(path), md5));

    private static bool SameMd5(string a, string b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The comparison the panel is showing, and what is running against it.
/// </summary>
public sealed class DvcFolderStore
{
    public event Action Changed;

    /// <summary>Assets-relative.</summary>
    public string Folder { get; private set; }

    public DvcFolderComparison Comparison { get; private set; }

    public bool IsComparing { get; private set; }

    /// <summary>The last line the running action reported; null while idle.</summary>
    public string PushLine { get; private set; }

    public string Message { get; private set; }

    public string Error { get; private set; }

    internal void BeginComparing(string folder)
    {
        if (!string.Equals(folder, Folder, StringComparison.OrdinalIgnoreCase))
        {
            Comparison = null;
            Message = null;
            Error = null;
        }

        Folder = folder;
        IsComparing = true;
        Changed?.Invoke();
    }

    internal void Compared(DvcFolderComparison comparison)
    {
        Comparison = comparison;
        IsComparing = false;
        Changed?.Invoke();
    }

    internal void CompareFailed(string error)
    {
        IsComparing = false;
        Error = error;
        Changed?.Invoke();
    }

    internal void Cleared()
    {
        Folder = null;
        Comparison = null;
        IsComparing = false;
        PushLine = null;
        Message = null;
        Error = null;
        Changed?.Invoke();
    }

    internal void BeginAction()
    {
        Message = null;
        Error = null;
        Changed?.Invoke();
    }

    internal void Line(string line)
    {
        PushLine = line;
        Changed?.Invoke();
    }

    internal void Done(string message)
    {
        PushLine = null;
        Message = message;
        Error = null;
        Changed?.Invoke();
    }

    internal void Failed(string error)
    {
        PushLine = null;
        Error = error;
        Changed?.Invoke();
    }
}

/// <summary>
/// Compares a DVC folder against its checkout and workspace copy (if any) for the panel.
/// </summary>
/// <remarks>
/// The worker only reads the local DVC cache and the local copies of the files.
/// </remarks>
public sealed class CompareDvcFolderUseCase
{
    private readonly VelvoVo.ZenneLor.Contracts.Files.ISourceFiles _sourceFiles;
    private readonly ScanAssetLibraryUseCase _scanUseCase;
    private readonly AssetLibraryStore _libraryStore;
    private readonly DvcFolderStore _store;
    private readonly VelvoVo.ZenneLor.Core.Auth.SessionStore _sessionStore;
    private readonly VelvoVo.ZenneLor.Contracts.Logging.ILogger _logger;

    private int _run;

    public CompareDvcFolderUseCase(
        VelvoVo.ZenneLor.Contracts.Files.ISourceFiles sourceFiles,
        ScanAssetLibraryUseCase scanUseCase,
        AssetLibraryStore libraryStore,
        DvcFolderStore store,
        VelvoVo.ZenneLor.Core.Auth.SessionStore sessionStore,
        VelvoVo.ZenneLor.Contracts.Logging.ILogger logger)
    {
        _sourceFiles = sourceFiles;
        _scanUseCase = scanUseCase;
        _libraryStore = libraryStore;
        _store = store;
        _sessionStore = sessionStore;
        _logger = logger;
    }

    /// <param name="folder">Assets-relative; <c>null</c> or empty clears the panel.</param>
    public async System.Threading.Tasks.Task ExecuteAsync(string folder)
    {
        if (!_sessionStore.IsAdmin)
        {
            return;
        }

        int run = ++_run;
        if (string.IsNullOrEmpty(folder))
        {
            if (_store.Folder != null)
            {
                _store.Cleared();
            }

            return;
        }

        DvcPointer pointer = _libraryStore.Index.FindFolder(folder)?.Pointer;
        string assetsRoot = _libraryStore.AssetsRoot;
        string workingRoot = _libraryStore.WorkingRoot;

        _store.BeginComparing(folder);
        try
        {
            DvcFolderComparison comparison = await System.Threading.Tasks.Task.Run(
                () => Compare(folder, pointer, assetsRoot, workingRoot));

            if (run == _run)
            {
                _store.Compared(comparison);
            }
        }
        catch (Exception exception)
        {
            if (run != _run)
            {
                return;
            }

            _logger.LogError($"[DVC] Comparing {folder} with its working copy failed: {exception}");
            _store.CompareFailed("Comparing it failed: " + exception.Message);
        }
    }

    private DvcFolderComparison Compare(string folder, DvcPointer pointer, string assetsRoot, string workingRoot)
    {
        string checkoutFolder = assetsRoot == null ? null : SourceAssets.Join(assetsRoot, folder);
        string workingFolder = workingRoot == null ? null : SourceAssets.Join(workingRoot, folder);

        return DvcFolderComparer.Compare(
            folder,
            pointer,
            checkoutFolder == null ? Array.Empty<string>() : _sourceFiles.ListFiles(checkoutFolder),
            workingFolder == null ? Array.Empty<string>() : _sourceFiles.ListFiles(workingFolder),
            _scanUseCase.ManifestOf(pointer),
            path => _scanUseCase.Md5Of(SourceAssets.Join(checkoutFolder, path)),
            path => _scanUseCase.Md5Of(SourceAssets.Join(workingFolder, path)));
    }
}

public sealed class DvcCopyInPlan
{
    public int Code { get; init; }

    public int Differ { get; init; }

    public int NotPulled { get; init; }

    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
}
