using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Ties a prefab asset to the registry item whose 3D model it is. The prefab's bundle name is written into
    /// its .meta in the working folder, and the bundle-build record is told which item the bundle belongs to.
    ///
    /// An item with no bundle yet takes the prefab's own bundle name; one that already has one keeps it. When
    /// the prefab was in a bundle another item was linked to, that bundle's link is cleared.
    ///
    /// A prefab in the checkout is copied to the working folder first, through CopyAssetToWorkspaceUseCase.
    /// </summary>
    public sealed class LinkPrefabToItemUseCase
    {
        /// <summary>The suffix a cloned prefab's name carries; it is stripped when names are compared.</summary>
        private const string CloneSuffix = " (Clone)";

        private readonly IPrefabEditor _prefabEditor;
        private readonly IBundleBuilds _bundleBuilds;
        private readonly IItemPreviewer _itemPreviewer;
        private readonly AssetLibraryStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly LoadBundlesUseCase _loadBundlesUseCase;
        private readonly CopyAssetToWorkspaceUseCase _copyAssetToWorkspaceUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public LinkPrefabToItemUseCase(
            IPrefabEditor prefabEditor,
            IBundleBuilds bundleBuilds,
            IItemPreviewer itemPreviewer,
            AssetLibraryStore store,
            ItemReviewStore itemReviewStore,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            LoadBundlesUseCase loadBundlesUseCase,
            CopyAssetToWorkspaceUseCase copyAssetToWorkspaceUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _bundleBuilds = bundleBuilds;
            _itemPreviewer = itemPreviewer;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _loadBundlesUseCase = loadBundlesUseCase;
            _copyAssetToWorkspaceUseCase = copyAssetToWorkspaceUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>The selected prefab, when one in the working folder is selected.</summary>
        public AssetEntry Prefab
        {
            get
            {
                AssetEntry selected = _store.SelectedEntry;
                return selected != null && selected.Kind == AssetKind.Prefab && selected.InWorkspace ? selected : null;
            }
        }

        /// <summary>Whether the selected prefab can be linked now, in the working folder.</summary>
        public bool CanLink =>
            _sessionStore.IsAdmin
            && !_store.IsBusy
            && Prefab != null
            && _store.WorkingRoot != null
            && _itemReviewStore.IsLoaded;

        /// <summary>The loaded registry items the selected prefab could be linked to: those whose folder holds it first, then by name.</summary>
        public IReadOnlyList<ReviewItem> Candidates()
        {
            return _itemReviewStore.AllItems
                .Concat(_itemReviewStore.NewItems)
                .OrderByDescending(item => IsInItemFolder(item))
                .ThenBy(item => item.Name ?? string.Empty, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Whether a registry item's folder holds the selected prefab.</summary>
        public bool IsInItemFolder(ReviewItem item) => IsInFolder(Prefab, item);

        /// <summary>Whether the selected entry can be linked to a chosen registry item now, from either folder.</summary>
        public bool CanLinkChosen
        {
            get
            {
                AssetEntry selected = _store.SelectedEntry;
                if (!_sessionStore.IsAdmin || _store.IsBusy || _store.WorkingRoot == null || !_itemReviewStore.IsLoaded || selected == null)
                    return false;

                if (selected.Kind == AssetKind.Item)
                    return selected.Item != null;

                return selected.Kind == AssetKind.Prefab && (selected.InWorkspace || (selected.InCheckout && _store.AssetsRoot != null));
            }
        }

        /// <summary>The loaded registry items a prefab could be linked to: its own folder's items first, unlinked ones before linked ones.</summary>
        public IReadOnlyList<ReviewItem> ItemCandidates(AssetEntry prefab)
        {
            HashSet<string> linked = LinkedItemIds();
            return _itemReviewStore.AllItems
                .Concat(_itemReviewStore.NewItems)
                .OrderByDescending(item => IsInFolder(prefab, item))
                .ThenBy(item => linked.Contains(item.Id) ? 1 : 0)
                .ThenBy(item => item.Name ?? string.Empty, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>The prefabs an item could be linked to: the best match to its current model first, then those in its folder, then unlinked ones.</summary>
        public IReadOnlyList<AssetEntry> PrefabCandidates(ReviewItem item)
        {
            ItemPrefabDto bundlePrefab = BundlePrefabOf(item);
            return _store.Index.Entries
                .Where(entry => entry.Kind == AssetKind.Prefab && (entry.InWorkspace || entry.InCheckout))
                .OrderByDescending(entry => BundleMatch(entry, bundlePrefab))
                .ThenByDescending(entry => IsInFolder(entry, item))
                .ThenBy(entry => entry.Item != null)
                .ThenBy(entry => entry.Path, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>How strongly the chosen prefab is the one the item's model is in: 2 its path, 1 its name, 0 neither.</summary>
        public int BundleMatch(AssetEntry prefab, ReviewItem item) => BundleMatch(prefab, BundlePrefabOf(item));

        /// <summary>Whether an item's own asset folder holds the prefab.</summary>
        public bool IsInFolder(AssetEntry prefab, ReviewItem item) =>
            prefab?.Path != null && item?.AssetFolderPath != null
            && AssetPaths.IsAtOrUnder(prefab.Path, AssetIndex.NormalFolder(item.AssetFolderPath));

        /// <summary>The prefab an item is already linked to, or null.</summary>
        public AssetEntry PrefabOf(ReviewItem item)
        {
            if (item == null)
                return null;

            return _store.Index.Entries.FirstOrDefault(entry => entry.Kind == AssetKind.Prefab && entry.Item?.Id == item.Id);
        }

        /// <summary>The thumbnail already made for a prefab, when there is one, read from the folder it is in: never built here.</summary>
        public byte[] ThumbnailOf(AssetEntry prefab)
        {
            string root = prefab == null ? null : (prefab.InWorkspace ? _store.WorkingRoot : _store.AssetsRoot);
            if (root == null || prefab.Path == null)
                return null;

            Result<byte[]> read = _prefabEditor.ReadThumbnail(SourceAssets.Join(root, prefab.Path));
            return read.IsSuccess ? read.Value : null;
        }

        /// <summary>
        /// Links a prefab to the chosen registry item. A checkout prefab is copied to the working folder first.
        /// </summary>
        public async Task<Result<string>> LinkAsync(AssetEntry prefab, string itemId)
        {
            if (!_sessionStore.IsAdmin)
                return Result<string>.Fail(Localizable.Text("The asset library is for admins only."));
            if (prefab is null || prefab.Kind != AssetKind.Prefab || _store.IsBusy || _store.WorkingRoot == null)
                return Result<string>.Fail(Localizable.Text("Choose a prefab in the working folder or the checkout."));
            ReviewItem item = _itemReviewStore.Find(itemId);
            if (item == null)
                return Result<string>.Fail(Localizable.Text("That registry item isn't loaded."));

            if (prefab.InWorkspace)
                return await LinkWorkingAsync(prefab, item, copiedFirst: false);

            Result<WorkspaceCopy> copy = await _copyAssetToWorkspaceUseCase.CopyEntryAsync(prefab);
            if (!copy.IsSuccess)
            {
                return Result<string>.Fail(copy.Error);
            }
            AssetEntry workspace = _store.Index.FindEntry(prefab.Key);
            if (workspace is null || !workspace.InWorkspace)
            {
                string missing = Localizable.Text("Its copy isn't in the working folder: refresh the list and link it again.");
                _store.Failed(missing);
                return Result<string>.Fail(missing);
            }

            return await LinkWorkingAsync(workspace, item, copiedFirst: true);
        }

        /// <summary>
        /// Links the selected working-folder prefab to the chosen registry item.
        /// </summary>
        public async Task<Result<string>> ExecuteAsync(string itemId)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<string>.Fail(Localizable.Text("The asset library is for admins only."));
            }
            AssetEntry prefab = Prefab;
            if (!CanLink || prefab == null)
            {
                return Result<string>.Fail(Localizable.Text("Choose a prefab in the working folder."));
            }
            ReviewItem item = _itemReviewStore.Find(itemId);
            if (item == null)
            {
                return Result<string>.Fail(Localizable.Text("That registry item isn't loaded."));
            }

            return await LinkWorkingAsync(prefab, item, copiedFirst: false);
        }

        /// <summary>The ids of the items a prefab is already linked to.</summary>
        private HashSet<string> LinkedItemIds() =>
            new HashSet<string>(
                _store.Index.Entries
                    .Where(entry => entry.Kind == AssetKind.Prefab && entry.Item != null)
                    .Select(entry => entry.Item.Id));

        /// <summary>The item's live prefab description, when that item is the one shown from its own model; otherwise null.</summary>
        private ItemPrefabDto BundlePrefabOf(ReviewItem item)
        {
            if (item != null && _itemReviewStore.ShownItemId == item.Id && _itemReviewStore.ShownBuiltBundle == null && !_itemReviewStore.IsShowing)
                return _itemPreviewer.DescribePrefab();

            return null;
        }

        /// <summary>Scores a prefab as an item's current model: its path 2, its name or the bundle path's stem 1, else 0.</summary>
        private static int BundleMatch(AssetEntry prefab, ItemPrefabDto bundlePrefab)
        {
            if (prefab?.Path == null || bundlePrefab == null)
                return 0;

            string bundlePath = bundlePrefab.BundlePath?.Replace('\\', '/').ToLowerInvariant();
            if (bundlePath != null && (bundlePath == prefab.Path.ToLowerInvariant() || bundlePath.EndsWith("/" + prefab.Path.ToLowerInvariant(), System.StringComparison.Ordinal)))
                return 2;

            string name = WithoutClone(bundlePrefab.Name);
            string stem = bundlePath == null ? null : WithoutClone(AssetPaths.StemOf(bundlePath));
            if (!string.Equals(name, prefab.Name, System.StringComparison.OrdinalIgnoreCase) && !string.Equals(stem, prefab.Name, System.StringComparison.OrdinalIgnoreCase))
                return 0;

            return 1;
        }

        /// <summary>A name without any trailing " (Clone)" suffixes.</summary>
        private static string WithoutClone(string name)
        {
            string value = name?.Trim();
            while (value != null && value.EndsWith(CloneSuffix, System.StringComparison.OrdinalIgnoreCase))
                value = value.Substring(0, value.Length - CloneSuffix.Length).Trim();
            return value;
        }

        /// <summary>
        /// Gives a working-folder prefab the item's bundle name when the item has one, else its own, and records
        /// that. <paramref name="copiedFirst"/> notes the copy in the message.
        /// </summary>
        private async Task<Result<string>> LinkWorkingAsync(AssetEntry prefab, ReviewItem item, bool copiedFirst)
        {
            string itemBundle = AssetLinks.BundleNameOf(item.Item);
            if (itemBundle == null)
            {
                return await LinkToNewAsync(prefab, item, copiedFirst);
            }

            _store.Begin(AssetOperation.Linking);
            Result<BundleAssignmentDto> assigned = _prefabEditor.AssignBundle(SourceAssets.Join(_store.WorkingRoot, prefab.Path), itemBundle);
            if (!assigned.IsSuccess)
            {
                _logger.LogWarning("[AssetLibrary] Couldn't give " + prefab.Path + " the bundle name " + itemBundle + ": " + assigned.Error);
                _store.Failed(assigned.Error);
                return Result<string>.Fail(assigned.Error);
            }

            string oldBundle = AssetLinks.NormalBundleName(prefab.BundleName);
            if (oldBundle != null && oldBundle != itemBundle && _store.ItemLinks.ContainsKey(oldBundle))
            {
                RecordLink(oldBundle, null);
            }

            string message = (copiedFirst ? "Copied it to the working folder first. " : string.Empty) + Summary(prefab, item, itemBundle, assigned.Value);
            _logger.Log("[AssetLibrary] " + prefab.Path + ": " + message);
            _store.Finished(message);
            await _scanAssetLibraryUseCase.ExecuteAsync();
            return Result<string>.Ok(message);
        }

        /// <summary>
        /// Gives the prefab its own bundle name and records the item as that bundle's. The library only names
        /// bundles; it doesn't build them.
        /// </summary>
        private async Task<Result<string>> LinkToNewAsync(AssetEntry prefab, ReviewItem item, bool copiedFirst)
        {
            _store.Begin(AssetOperation.Linking);
            Result<string> bundleName = GiveOwnBundleName(prefab, item.Id);
            if (!bundleName.IsSuccess)
            {
                _store.Failed(bundleName.Error);
                return Result<string>.Fail(bundleName.Error);
            }

            Result<bool> recorded = RecordLink(bundleName.Value, item.Id);
            if (!recorded.IsSuccess)
            {
                _store.Failed(recorded.Error);
                return Result<string>.Fail(recorded.Error);
            }

            string message = (copiedFirst ? "Copied it to the working folder first. " : string.Empty)
                + prefab.Name + " is " + item.Name + "'s prefab now. " + item.Name + " has no bundle yet: the one built from " + prefab.Name + ", " + bundleName.Value + ", is its first. Make Bundle, then Upload to Registry.";
            if (prefab.Item != null && prefab.Item.Id != item.Id && prefab.Item.HasBundle)
                message += " It was " + prefab.Item.Name + "'s, whose bundle name it no longer has.";

            _logger.Log("[AssetLibrary] " + prefab.Path + ": " + message);
            _store.Finished(message);
            await _scanAssetLibraryUseCase.ExecuteAsync();
            return Result<string>.Ok(message);
        }

        /// <summary>The item's own bundle name for the prefab, written into the prefab's .meta when it differs.</summary>
        internal Result<string> GiveOwnBundleName(AssetEntry prefab, string itemId)
        {
            string bundleName = AssetLinks.OwnBundleName(prefab, _store.Index, _itemReviewStore.AllItems, _store.ItemLinks, itemId);
            if (string.Equals(bundleName, prefab.BundleName, System.StringComparison.OrdinalIgnoreCase))
                return Result<string>.Ok(bundleName);

            Result<BundleAssignmentDto> assigned = _prefabEditor.AssignBundle(SourceAssets.Join(_store.WorkingRoot, prefab.Path), bundleName);
            if (!assigned.IsSuccess)
            {
                _logger.LogWarning("[AssetLibrary] Couldn't give " + prefab.Path + " the bundle name " + bundleName + ": " + assigned.Error);
                return Result<string>.Fail(assigned.Error);
            }

            _logger.Log("[AssetLibrary] " + prefab.Path + " has the bundle name " + bundleName + " now (it had " + (prefab.BundleName ?? "none") + ").");
            return Result<string>.Ok(bundleName);
        }

        /// <summary>Tells the bundle-build record a bundle belongs to that item, or to none; the bundle list re-reads it.</summary>
        internal Result<bool> RecordLink(string bundleName, string itemId)
        {
            Result<bool> recorded = _bundleBuilds.SetItemLink(bundleName, itemId);
            if (!recorded.IsSuccess)
            {
                _logger.LogWarning("[AssetLibrary] Couldn't record that " + bundleName + " goes to item " + itemId + ": " + recorded.Error);
                return recorded;
            }

            _loadBundlesUseCase.Execute();
            return recorded;
        }

        private string Summary(AssetEntry prefab, ReviewItem item, string bundleName, BundleAssignmentDto assigned)
        {
            string message = prefab.Name + " is " + item.Name + "'s prefab now, in its bundle " + bundleName + ".";
            List<string> freed = (assigned.Cleared ?? System.Array.Empty<string>()).Select(path => AssetPaths.NameOf(path.Replace('\\', '/'))).ToList();
            if (freed.Count > 0)
                message += " Taken out of the bundle: " + string.Join(", ", freed) + ".";
            if (prefab.Item != null && prefab.Item.Id != item.Id)
                message += " It was " + prefab.Item.Name + "'s, which has no prefab here now.";
            List<string> stillShared = _store.Index.Entries
                .Where(entry => entry.Kind == AssetKind.Prefab && !entry.InWorkspace && string.Equals(entry.BundleName, bundleName, System.StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Path)
                .ToList();
            if (stillShared.Count > 0)
                message += " Still in the bundle, in the checkout only: " + string.Join(", ", stillShared) + "; copy them to the working folder and set this again to take them out.";

            return message + " Sync to DVC sends the change.";
        }
    }
}
