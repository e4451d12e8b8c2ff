/*
 * Holds the state behind an asset library view and raises Changed after each mutator runs. That
 * state covers the scanned index, the search, place and item-field filters, the selection and
 * preview source, the bundle listings, the status of the current operation, and a Dvc sync's plan,
 * phase and recent output. Any mutator that touches the index or a filter calls ApplyFilter.
 * ApplyFilter rebuilds the Visible folder tree and then flattens it into VisibleEntries, so those
 * two lists always reflect the latest inputs. A sync moves from Confirming (SyncPlanned) to
 * Running (BeginSyncing) to Done or Failed, and SyncClosed sets it back to None.
 */
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.AssetLibrary;

public sealed class DvcSyncPlan
{
    public string Folder { get; init; }

    public string PointerFile { get; init; }

    public bool IsNew { get; init; }

    public IReadOnlyList<string> Prefabs { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Changed { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Count adds only Changed and Added and leaves out Prefabs and LeftOut. For example, 2 changed
    /// and 3 added gives 5, no matter how many were left out.
    /// </summary>
    public int Count => Changed.Count + Added.Count;

    public IReadOnlyList<string> Added { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> LeftOut { get; init; } = Array.Empty<string>();
}

public sealed class AssetLibraryStore
{
    /// <summary>
    /// Keys that start with this prefix name folders. SelectedFolder strips the prefix and looks up
    /// the rest as a folder, so "f:props" looks up "props".
    /// </summary>
    public const string FolderPrefix = "f:";

    /// <summary>
    /// SyncLine drops the oldest lines so that no more than this many remain.
    /// </summary>
    public const int SyncOutputLinesKept = 8;

    private readonly List<string> _syncOutput = new();

    public AssetLibraryIndex Index { get; private set; } = AssetLibraryIndex.Empty;

    public string? Repository { get; private set; }

    public string? AssetsRoot { get; private set; }

    public bool RepositoryIsDefault { get; private set; }

    public string? WorkingRoot { get; private set; }

    public string Search { get; private set; } = string.Empty;

    /// <summary>
    /// Each place filter has three states: null ignores that place, true lists what is there, and
    /// false lists what is not. Because this one starts as true, FiltersByPlace is already on
    /// before any filter is set, and only workspace entries and diverging folders show.
    /// </summary>
    public bool? WorkspaceFilter { get; private set; } = true;

    public bool IsScanning { get; private set; }

    public bool IsLoaded { get; private set; }

    public DateTime? ScannedAtUtc { get; private set; }

    public string? ScanError { get; private set; }

    public IReadOnlyList<AssetFolder> Visible { get; private set; } = Array.Empty<AssetFolder>();

    public IReadOnlyList<AssetEntry> VisibleEntries { get; private set; } = Array.Empty<AssetEntry>();

    public bool IsChoosingRepository { get; private set; }

    public bool? BundlesFilter { get; private set; }

    public bool? RegistryFilter { get; private set; }

    public bool? DvcFilter { get; private set; }

    public int? FlagId { get; private set; }

    public bool? PublishedFilter { get; private set; }

    public bool? FreeFilter { get; private set; }

    public IReadOnlyDictionary<string, BundleBuildRequestDto> QueuedBundles { get; private set; } =
        new Dictionary<string, BundleBuildRequestDto>();

    public IReadOnlyDictionary<string, BuiltBundleDto> BuiltBundles { get; private set; } =
        new Dictionary<string, BuiltBundleDto>();

    public IReadOnlyDictionary<string, string> ItemLinks { get; private set; } =
        new Dictionary<string, string>();

    public bool BundlesLoaded { get; private set; }

    public string? SelectedKey { get; private set; }

    /// <summary>
    /// Chosen increments this on every call, even when the same key is chosen again. That lets a
    /// repeat choice be told apart from a plain Selected call, which never changes it.
    /// </summary>
    public int Choice { get; private set; }

    public PreviewSource PreviewSource { get; private set; } = PreviewSource.WorkingCopy;

    public AssetOperation Operation { get; private set; }

    public string? Message { get; private set; }

    public string? Error { get; private set; }

    /// <summary>
    /// Busy covers a scan, any operation other than None, or a sync in the Running phase. A sync
    /// waiting in Confirming does not count.
    /// </summary>
    public bool IsBusy => IsScanning
        || Operation != AssetOperation.None
        || SyncPhase == DvcSyncPhase.Running;

    public IReadOnlyList<FolderDivergence> Divergences { get; private set; } = Array.Empty<FolderDivergence>();

    public DvcSyncPhase SyncPhase { get; private set; }

    public DvcSyncPlan? SyncPlan { get; private set; }

    public IReadOnlyList<string> SyncOutput => _syncOutput;

    public string? SyncError { get; private set; }

    internal LibraryScan? CheckoutScan { get; private set; }

    internal LibraryScan? WorkspaceScan { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Any place other than Bundles, Registry or Dvc maps to the workspace filter, matching the
    /// default branch in PlaceFiltered.
    /// </summary>
    public bool? PlaceFilter(AssetPlace place) => place switch
    {
        AssetPlace.Bundles => BundlesFilter,
        AssetPlace.Registry => RegistryFilter,
        AssetPlace.Dvc => DvcFilter,
        _ => WorkspaceFilter,
    };

    public bool FiltersByPlace
    {
        get => BundlesFilter != null || RegistryFilter != null || DvcFilter != null || WorkspaceFilter != null;
    }

    public AssetEntry? SelectedEntry => Index.FindEntry(SelectedKey);

    public AssetFolder? SelectedFolder
    {
        get
        {
            if (SelectedKey == null || !SelectedKey.StartsWith(FolderPrefix, StringComparison.Ordinal))
                return null;

            return Index.FindFolder(SelectedKey[FolderPrefix.Length..]);
        }
    }

    /// <summary>
    /// Scans the flattened visible list and compares keys without regard to case. It returns -1
    /// when the selection is not currently visible.
    /// </summary>
    public int SelectedIndex
    {
        get
        {
            for (var index = 0; index < VisibleEntries.Count; index++)
                if (string.Equals(VisibleEntries[index].Key, SelectedKey, StringComparison.OrdinalIgnoreCase))
                    return index;

            return -1;
        }
    }

    public bool HasBundles(AssetEntry? entry)
    {
        // Needs a bundle name, and that name must appear among either the queued or the built
        // bundles.
        return entry?.BundleName != null
            && (QueuedBundles.ContainsKey(entry.BundleName) || BuiltBundles.ContainsKey(entry.BundleName));
    }

    internal void Located(string repository, string assetsRoot, bool repositoryIsDefault, string workingRoot)
    {
        Repository = repository;
        AssetsRoot = assetsRoot;
        RepositoryIsDefault = repositoryIsDefault;
        WorkingRoot = workingRoot;
        Changed?.Invoke();
    }

    internal void BeginChoosingRepository()
    {
        IsChoosingRepository = true;
        Changed?.Invoke();
    }

    internal void RepositoryChoiceEnded()
    {
        IsChoosingRepository = false;
        Changed?.Invoke();
    }

    internal void BeginScanning()
    {
        IsScanning = true;
        ScanError = null;
        Changed?.Invoke();
    }

    internal void Scanned(
        DateTime scannedAtUtc,
        LibraryScan checkout,
        LibraryScan? workspace,
        IReadOnlyList<FolderDivergence>? divergences,
        AssetLibraryIndex index)
    {
        IsScanning = false;
        IsLoaded = true;
        ScannedAtUtc = scannedAtUtc;
        CheckoutScan = checkout;
        WorkspaceScan = workspace;
        // A null divergence list is stored as empty, so readers never see null. SetIndex raises
        // Changed after refiltering.
        Divergences = divergences ?? Array.Empty<FolderDivergence>();
        SetIndex(index);
    }

    internal void ScanFailed(string error)
    {
        IsScanning = false;
        ScanError = error;
        Changed?.Invoke();
    }

    internal void Relinked(AssetLibraryIndex index)
    {
        SetIndex(index);
    }

    internal void Filtered(string? search, int? flagId)
    {
        // A null search becomes empty. ApplyFilter trims it, so a search of only spaces matches
        // everything.
        Search = search ?? string.Empty;
        FlagId = flagId;
        ApplyFilter();
        Changed?.Invoke();
    }

    internal void PlaceFiltered(AssetPlace place, bool? value)
    {
        switch (place)
        {
            case AssetPlace.Bundles:
                BundlesFilter = value;
                break;
            case AssetPlace.Registry:
                RegistryFilter = value;
                break;
            case AssetPlace.Dvc:
                DvcFilter = value;
                break;
            default:
                WorkspaceFilter = value;
                break;
        }

        ApplyFilter();
        Changed?.Invoke();
    }

    internal void FieldsFiltered(bool? published, bool? free, bool listsRegistry)
    {
        PublishedFilter = published;
        FreeFilter = free;

        // an item field only rides along with an item, so reading it is reading the registry
        if (listsRegistry) SetPlaces(bundles: null, registry: true, dvc: null, workspace: null);

        ApplyFilter();
        Changed?.Invoke();
    }

    internal void Selected(string? key)
    {
        SelectedKey = key;
        Changed?.Invoke();
    }

    internal void Chosen(string key, PreviewSource? source)
    {
        SelectedKey = key;
        Choice++;

        // A null source leaves the current preview source in place.
        if (source is { } chosen)
            PreviewSource = chosen;

        Changed?.Invoke();
    }

    internal void PreviewSourceChosen(PreviewSource source)
    {
        PreviewSource = source;
        Changed?.Invoke();
    }

    internal void BundlesListed(
        IReadOnlyDictionary<string, BundleBuildRequestDto>? queued,
        IReadOnlyDictionary<string, BuiltBundleDto>? built,
        bool showBundles,
        IReadOnlyDictionary<string, string>? itemLinks = null)
    {
        // Missing dictionaries become empty ones, so the lookups in HasBundles never meet null.
        QueuedBundles = queued ?? new Dictionary<string, BundleBuildRequestDto>();
        BuiltBundles = built ?? new Dictionary<string, BuiltBundleDto>();
        ItemLinks = itemLinks ?? new Dictionary<string, string>();
        BundlesLoaded = true;

        // This shows bundles only and clears every other place filter, including the workspace
        // default.
        if (showBundles)
            SetPlaces(bundles: true, registry: null, dvc: null, workspace: null);

        ApplyFilter();
        Changed?.Invoke();
    }

    internal void Begin(AssetOperation operation)
    {
        Operation = operation;
        Message = null;
        Error = null;
        Changed?.Invoke();
    }

    internal void Finished(string message)
    {
        Operation = AssetOperation.None;
        Message = message;
        Error = null;
        Changed?.Invoke();
    }

    internal void Failed(string error)
    {
        Operation = AssetOperation.None;
        Message = null;
        Error = error;
        Changed?.Invoke();
    }

    internal void SyncPlanned(DvcSyncPlan plan)
    {
        SyncPlan = plan;
        SyncPhase = DvcSyncPhase.Confirming;
        SyncError = null;
        _syncOutput.Clear();
        Changed?.Invoke();
    }

    internal void BeginSyncing()
    {
        SyncPhase = DvcSyncPhase.Running;
        SyncError = null;
        _syncOutput.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Blank lines are ignored and raise no event. When a ninth line arrives, the first one is
    /// removed.
    /// </summary>
    internal void SyncLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;

        _syncOutput.Add(line);
        while (_syncOutput.Count > SyncOutputLinesKept)
            _syncOutput.RemoveAt(0);

        Changed?.Invoke();
    }

    internal void SyncDone(string summary)
    {
        SyncPhase = DvcSyncPhase.Done;
        // The summary goes through SyncLine, so it counts toward the kept-lines limit and is
        // skipped if blank. Changed can fire twice here.
        SyncLine(summary);
        Changed?.Invoke();
    }

    internal void SyncFailed(string error)
    {
        SyncPhase = DvcSyncPhase.Failed;
        SyncError = error;
        Changed?.Invoke();
    }

    internal void SyncClosed()
    {
        SyncPhase = DvcSyncPhase.None;
        SyncPlan = null;
        SyncError = null;
        _syncOutput.Clear();
        Changed?.Invoke();
    }

    private void SetIndex(AssetLibraryIndex index)
    {
        // A null index falls back to Empty, so FindEntry, FindFolder and Top always have something
        // to work on.
        Index = index ?? AssetLibraryIndex.Empty;
        ApplyFilter();
        Changed?.Invoke();
    }

    private void SetPlaces(bool? bundles, bool? registry, bool? dvc, bool? workspace)
    {
        BundlesFilter = bundles;
        RegistryFilter = registry;
        DvcFilter = dvc;
        WorkspaceFilter = workspace;
    }

    private void ApplyFilter()
    {
        // The filter values are copied into locals first, so both predicates read one consistent
        // set of values.
        var search = Search.Trim();
        var bundles = BundlesFilter;
        var registry = RegistryFilter;
        var dvc = DvcFilter;
        var workspace = WorkspaceFilter;
        var flagId = FlagId;
        var published = PublishedFilter;
        var free = FreeFilter;

        // the item fields are about what the team flagged, so they only ever meet items: a filter
        // on them clears the folders rather than leaving them as the whole answer
        var byItem = flagId != null || published != null || free != null;

        var byPlace = FiltersByPlace;

        Visible = AssetIndex.Filter(
            Index.Top,
            entry =>
            {
                // An entry with no item fails any active item-field filter.
                if (flagId != null && (entry.Item == null || !entry.Item.HasFlag(flagId.Value))) return false;
                if (published != null && (entry.Item == null || entry.Item.Fields.IsPublished != published.Value)) return false;
                if (free != null && (entry.Item == null || entry.Item.Fields.IsFree != free.Value)) return false;

                // Cleared items stay hidden unless a flag filter asks for a flag they carry.
                if (entry.Kind == AssetKind.Item && entry.Item!.IsCleared && (flagId == null || !entry.Item.HasFlag(flagId.Value)))
                    return false;

                if (search.Length > 0 && !Matches(entry, search))
                    return false;

                if (!byPlace)
                    return true;

                // The places are combined with OR. For example, with bundles set to true and
                // workspace set to false, an entry with bundles is listed even if it is in the
                // workspace.
                return Lists(bundles, HasBundles(entry))
                    || Lists(registry, entry.Item != null)
                    || Lists(dvc, entry.InCheckout)
                    || Lists(workspace, entry.InWorkspace);
            },
            folder =>
            {
                // Folders carry no item fields, so any item filter hides every folder.
                if (byItem) return false;
                if (search.Length > 0 && !folder.Name.Contains(search, StringComparison.OrdinalIgnoreCase)) return false;

                var inDvc = folder.Pointer != null;
                var inWorkspace = folder.Divergence != null;
                // A folder shows only if it has a pointer or a divergence. Only the dvc and
                // workspace filters apply to folders, so a filter on bundles or registry alone
                // hides them all.
                if (!inDvc && !inWorkspace) return false;

                return !byPlace || Lists(dvc, inDvc) || Lists(workspace, inWorkspace);
            });

        var entries = new List<AssetEntry>();
        Collect(Visible, entries);
        VisibleEntries = entries;
    }

    /// <summary>
    /// A null filter never lists anything. This lets unset places drop out of the OR when
    /// FiltersByPlace is on.
    /// </summary>
    private static bool Lists(bool? filter, bool isThere) => filter is { } wanted && wanted == isThere;

    private static bool Matches(AssetEntry entry, string search)
    {
        return (entry.Name?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
            || (entry.Path?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
            || (entry.Item?.Name?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// Walks depth first and adds each subfolder's assets before the folder's own assets. This
    /// order is what SelectedIndex counts against.
    /// </summary>
    private static void Collect(IReadOnlyList<AssetFolder> folders, List<AssetEntry> entries)
    {
        foreach (var folder in folders)
        {
            Collect(folder.Folders, entries);
            entries.AddRange(folder.Assets);
        }
    }
}
