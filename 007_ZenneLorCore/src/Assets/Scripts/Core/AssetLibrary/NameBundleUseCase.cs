using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// The bundle row's pencil: give a prefab the bundle name that makes it a bundle. One
    /// prefab, one name: a name already given to another prefab, to an item's bundles, or to
    /// an item that is waiting for its bundle to be uploaded is refused.
    /// </summary>
    public sealed class NameBundleUseCase
    {
        private readonly IPrefabEditor _prefabEditor;
        private readonly AssetLibraryStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly ScanAssetLibraryUseCase _scanUseCase;
        private readonly CopyAssetToWorkspaceUseCase _copyUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public NameBundleUseCase(
            IPrefabEditor prefabEditor,
            AssetLibraryStore store,
            ItemReviewStore itemReviewStore,
            ScanAssetLibraryUseCase scanUseCase,
            CopyAssetToWorkspaceUseCase copyUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _scanUseCase = scanUseCase;
            _copyUseCase = copyUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>The prefab's pencil: a prefab that can be written and doesn't have a name yet.</summary>
        public bool CanName(AssetEntry entry)
            => _sessionStore.IsAdmin && !_store.IsBusy && _store.WorkingRoot != null
                && entry != null && entry.Kind == AssetKind.Prefab && entry.BundleName == null
                && (entry.InWorkspace || (entry.InCheckout && _store.AssetsRoot != null));

        /// <summary>A suggested bundle name for the entry, or null without an entry.</summary>
        public string Suggest(AssetEntry entry) => entry == null ? null
            : AssetLinks.OwnBundleName(entry, _store.Index, AllItems(), _store.ItemLinks, null);

        /// <summary>
        /// Why <paramref name="name"/> can't be this asset's bundle name — empty, not made of
        /// letters, digits, - and _, already given to another prefab, to an item's bundles or
        /// to an item waiting for its bundle's upload — or null when it can.
        /// </summary>
        public string Refusal(AssetEntry entry, string name)
        {
            string normal = AssetLinks.NormalBundleName(name);
            if (normal == null)
            {
                return Localizable.Text("Give it a name.");
            }
            if (normal.Any(c => !(char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                || normal != name.Trim().ToLowerInvariant())
            {
                return Localizable.Text("Use only letters, digits, - and _.");
            }

            AssetEntry taken = _store.Index.Entries.FirstOrDefault(other =>
                other.Key != entry?.Key && string.Equals(other.BundleName, normal, System.StringComparison.OrdinalIgnoreCase));
            if (taken != null)
            {
                return taken.Name + " has the bundle name " + normal + " already: a bundle is one prefab's.";
            }

            ReviewItem item = AllItems().FirstOrDefault(each =>
                AssetLinks.BundleNamesOf(each.Item).Contains(normal, System.StringComparer.OrdinalIgnoreCase));
            if (item != null)
            {
                return item.Name + "'s bundles are named " + normal
                    + ": to make it that item's prefab, use the Registry row's pencil.";
            }
            if (_store.ItemLinks.TryGetValue(normal, out string waitingItemId))
            {
                return normal + " is waiting to be uploaded to "
                    + (_itemReviewStore.Find(waitingItemId)?.Name ?? "a new registry item") + ".";
            }

            return null;
        }

        /// <summary>
        /// Gives <paramref name="entry"/> the bundle name; a prefab in the checkout is copied
        /// to the working folder first. The edit is made at the copy's fresh location.
        /// </summary>
        public async Task<Result<string>> ExecuteAsync(AssetEntry entry, string name)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<string>.Fail(Localizable.Text("The asset library is for admins only."));
            }
            if (!CanName(entry))
            {
                return Result<string>.Fail(Localizable.Text("Choose a prefab with no bundle name."));
            }
            string refusal = Refusal(entry, name);
            if (refusal != null)
            {
                return Result<string>.Fail(refusal);
            }

            string bundleName = AssetLinks.NormalBundleName(name);

            AssetEntry writable = entry;
            bool copied = false;
            if (!entry.InWorkspace)
            {
                Result<WorkspaceCopy> copy = await _copyUseCase.CopyEntryAsync(entry);
                if (!copy.IsSuccess)
                {
                    return Result<string>.Fail(copy.Error);
                }
                writable = _store.Index.FindEntry(entry.Key);
                copied = true;
                if (writable == null || !writable.InWorkspace)
                {
                    string lost = Localizable.Text("Its copy isn't in the working folder: refresh the list and name it again.");
                    _store.Failed(lost);
                    return Result<string>.Fail(lost);
                }
            }

            _store.Begin(AssetOperation.Linking);

            Result<BundleAssignmentDto> assigned = _prefabEditor.AssignBundle(
                SourceAssets.Join(_store.WorkingRoot, writable.Path), bundleName);
            if (!assigned.IsSuccess)
            {
                _logger.LogWarning("[AssetLibrary] Couldn't give " + writable.Path
                    + " the bundle name " + bundleName + ": " + assigned.Error);
                _store.Failed(assigned.Error);
                return Result<string>.Fail(assigned.Error);
            }

            string message = (copied ? "Copied it to the working folder first. " : string.Empty)
                + writable.Name + "'s bundle name is " + bundleName
                + " now. It's linked to no registry item: the Registry row's pencil links it to one.";
            _logger.Log("[AssetLibrary] " + writable.Path + ": " + message);
            _store.Finished(message);
            await _scanUseCase.ExecuteAsync();
            return Result<string>.Ok(message);
        }

        private System.Collections.Generic.IEnumerable<ReviewItem> AllItems()
            => _itemReviewStore.AllItems.Concat(_itemReviewStore.NewItems);
    }
}
