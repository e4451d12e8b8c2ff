using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Contracts.Sync;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Moves a working copy that's in no DVC folder yet into one of the
    /// workspace: every file of it, each still with its <c>.meta</c>, so Sync to
    /// DVC can send that folder whole.
    /// </summary>
    public sealed class MoveToDvcFolderUseCase
    {
        private readonly ISourceFiles _sourceFiles;
        private readonly IPrefabEditor _prefabEditor;
        private readonly IBundleBuilds _bundleBuilds;
        private readonly AssetLibraryStore _store;
        private readonly VelvoVo.ZenneLor.Core.ItemReview.ItemReviewStore _itemReviewStore;
        private readonly PrefabEditStore _prefabEditStore;
        private readonly ScanAssetLibraryUseCase _scanUseCase;
        private readonly LoadBundlesUseCase _loadBundlesUseCase;
        private readonly SetItemAssetFolderUseCase _setFolderUseCase;
        private readonly VelvoVo.ZenneLor.Core.ItemReview.LoadItemReviewUseCase _loadItemReviewUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public MoveToDvcFolderUseCase(
            ISourceFiles sourceFiles,
            IPrefabEditor prefabEditor,
            IBundleBuilds bundleBuilds,
            AssetLibraryStore store,
            VelvoVo.ZenneLor.Core.ItemReview.ItemReviewStore itemReviewStore,
            PrefabEditStore prefabEditStore,
            ScanAssetLibraryUseCase scanUseCase,
            LoadBundlesUseCase loadBundlesUseCase,
            SetItemAssetFolderUseCase setFolderUseCase,
            VelvoVo.ZenneLor.Core.ItemReview.LoadItemReviewUseCase loadItemReviewUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _sourceFiles = sourceFiles;
            _prefabEditor = prefabEditor;
            _bundleBuilds = bundleBuilds;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _prefabEditStore = prefabEditStore;
            _scanUseCase = scanUseCase;
            _loadBundlesUseCase = loadBundlesUseCase;
            _setFolderUseCase = setFolderUseCase;
            _loadItemReviewUseCase = loadItemReviewUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Whether this one can be moved: an admin, a working copy of the working
        /// tree, in no DVC folder.
        /// </summary>
        public bool CanMove(AssetEntry entry)
        {
            return _sessionStore.IsAdmin
                && _store.WorkingRoot != null
                && _store.AssetsRoot != null
                && entry != null
                && entry.Kind != AssetKind.Item
                && entry.InWorkspace
                && entry.DvcFolder == null;
        }

        /// <summary>
        /// The words for why the Move to folder button is disabled for this
        /// asset, or <c>null</c> when it isn't, phrased for the tooltip.
        /// </summary>
        public string Refusal(AssetEntry entry)
        {
            if (!CanMove(entry))
            {
                return Localizable.Text("Choose a working copy in no DVC folder.");
            }

            if (_store.IsBusy
                || _store.SyncPhase != SyncPhase.Idle
                || _itemReviewStore.IsShowing
                || _itemReviewStore.IsCloning
                || _prefabEditStore.IsSaving
                || _prefabEditStore.IsTinting
                || _prefabEditStore.RunningTool.HasValue)
            {
                return Localizable.Text("Wait for what's under way to finish.");
            }
            // Open on this working copy with edits not yet saved: moving files under
            // it changes what the next save would write.
            if (_prefabEditStore.IsDirty && EndsWith(_prefabEditStore.PrefabPath, entry.Path))
            {
                return Localizable.Text("Save or revert its edits first: moving it changes its files.");
            }

            return null;
        }

        /// <summary>
        /// The folder to suggest for it: the category its current folder starts
        /// with, or else the one for its item's slot, keeping its own folder's name.
        /// </summary>
        public string SuggestNewFolder(AssetEntry entry)
        {
            if (entry?.Path == null)
            {
                return null;
            }

            string from = AssetPaths.ParentOf(entry.Path);
            var folders = DvcFolderMoves.Categories(_store.Index).OrderBy(each => each, System.StringComparer.OrdinalIgnoreCase).ToList();

            string suggested = folders.FirstOrDefault(each =>
                string.Equals(each, AssetPaths.Head(from, 1), System.StringComparison.OrdinalIgnoreCase));

            if (suggested == null)
            {
                var slot = SlotOf(entry.Item);
                suggested = folders.FirstOrDefault(each => AssetCategories.SlotOf(each) == slot && slot.HasValue);
            }

            string keep = from.Length > 0 && !string.Equals(from, suggested, System.StringComparison.OrdinalIgnoreCase)
                ? AssetPaths.NameOf(from)
                : entry.Name;

            return suggested == null ? keep : AssetPaths.Join(suggested, keep);
        }

        /// <summary>
        /// Why a folder the admin types isn't acceptable as a new one, or
        /// <c>null</c> when it is.
        /// </summary>
        public string NewFolderRefusal(string path)
        {
            return DvcFolderMoves.NewFolderRefusal(path, _store.Index);
        }

        /// <summary>
        /// Moves it into <paramref name="folder"/>, relinks it to that folder when
        /// the folder is already in DVC, and carries its prefab path through so
        /// the Editor and the review Editor keep following it.
        /// </summary>
        public async Task<Result<string>> ExecuteAsync(AssetEntry entry, string folder)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<string>.Fail(Localizable.Text("The asset library is for admins only."));
            }

            string refusal = Refusal(entry);
            if (refusal != null)
            {
                return Result<string>.Fail(refusal);
            }

            var existing = _store.Index.FindFolder(folder);
            bool isTracked = existing?.Pointer != null;
            if (!isTracked)
            {
                string taken = NewFolderRefusal(folder);
                if (taken != null)
                {
                    return Result<string>.Fail(taken);
                }
            }

            string root = _store.WorkingRoot;
            string workspacePath = entry.Key;
            string prefix = workspacePath.Substring(0, workspacePath.Length - entry.Path.Length);
            var item = entry.Item;
            bool wasChosen = _store.SelectedKey == workspacePath;

            _store.Begin(AssetOperation.MovingToFolder);

            var (allFiles, used) = await Task.Run(() =>
                (_sourceFiles.ListFiles(root),
                 SourceAssets.UsedFiles(_sourceFiles, root, new[] { entry.Path })));

            DvcFolderMove plan = DvcFolderMoves.Plan(entry.Path, folder, allFiles, used, _store.Index);
            if (plan.Refusal != null)
            {
                _store.Failed(plan.Refusal);
                return Result<string>.Fail(plan.Refusal);
            }

            string oldFile = SourceAssets.Join(root, entry.Path);
            string newFile = SourceAssets.Join(root, plan.NewPath);

            int moved = 0;
            foreach (var (from, to) in plan.Files)
            {
                var result = _sourceFiles.Move(
                    SourceAssets.Join(root, from),
                    SourceAssets.Join(root, to));
                if (!result.IsSuccess)
                {
                    // It stops rather than carrying on: whatever had already moved
                    // stays where it is.
                    string error =
                        $"Moving {from} to {to} failed: {result.Error}." +
                        (moved > 0
                            ? $" {moved} of its {plan.Files.Count} files had moved: move them back by hand, or move the rest."
                            : string.Empty);

                    _logger.LogWarning($"[AssetLibrary] {error}");
                    _store.Failed(error);
                    await _scanUseCase.ExecuteAsync();
                    return Result<string>.Fail(error);
                }

                moved++;
            }

            bool removed = plan.WholeFolder && RemoveEmptyFolder(SourceAssets.Join(root, plan.From));

            FollowTo(entry, oldFile, newFile);

            string message =
                $"Moved {entry.Name} into {plan.To}: {(moved == 1 ? "1 file" : $"{moved} files")}, each with its .meta." +
                (removed ? $" {plan.From} is gone from the working folder." : string.Empty) +
                (plan.LeftBehind.Count > 0
                    ? $" It uses {plan.LeftBehind.Count} more outside it, left where they are: Sync to DVC sends only what's in the folder ({string.Join(", ", plan.LeftBehind.Take(3))}{(plan.LeftBehind.Count > 3 ? ", …" : string.Empty)})."
                    : string.Empty);

            bool failed = false;
            if (isTracked && item != null)
            {
                Result<string> link = await _setFolderUseCase.LinkAsync(item, existing);
                message += " " + (link.IsSuccess ? link.Value : link.Error);
                failed = !link.IsSuccess;
            }
            else if (!isTracked)
            {
                message += item != null && item.AssetFolderPath == null
                    ? $" {plan.To} isn't in DVC yet: Sync to DVC adds it and links {item.Name} to it."
                    : $" {plan.To} isn't in DVC yet: Sync to DVC adds it.";
            }

            _logger.Log($"[AssetLibrary] {message}");

            if (failed) _store.Failed(message);
            else _store.Finished(message);

            await _scanUseCase.ExecuteAsync();

            // Keep what was open where it was found, under its new folder.
            if (wasChosen)
            {
                string newWorkspacePath = prefix + plan.NewPath;
                if (_store.Index.FindEntry(newWorkspacePath) != null)
                {
                    _store.Selected(newWorkspacePath);
                }
            }

            if (isTracked && item != null)
            {
                await _loadItemReviewUseCase.ExecuteAsync();
            }

            return failed ? Result<string>.Fail(message) : Result<string>.Ok(message);
        }

        /// <summary>
        /// Deletes a folder of the working tree once the move took everything out
        /// of it, and only while nothing but <c>.meta</c> files is left in it.
        /// </summary>
        private bool RemoveEmptyFolder(string folder)
        {
            if (_sourceFiles.ListFiles(folder).Any(file => !file.EndsWith(".meta", System.StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var result = _sourceFiles.DeleteFolder(folder);
            if (!result.IsSuccess)
            {
                // The item had moved out, which is what mattered; leaving the
                // emptied folder behind is noted, not treated as a failure.
                _logger.LogWarning(
                    $"[AssetLibrary] Moved everything out of {folder}, but couldn't delete it: {result.Error}");
            }

            return result.IsSuccess;
        }

        /// <summary>Names the file the entry is now, on everything still pointing at the old one.</summary>
        private void FollowTo(AssetEntry entry, string oldFile, string newFile)
        {
            // A bundle build queued for it is queued again at its new path.
            var queued = _bundleBuilds.ReadQueue();
            var request = queued.IsSuccess
                ? queued.Value.FirstOrDefault(each => EndsWith(each.PrefabPath, entry.Path))
                : null;

            if (request != null)
            {
                _bundleBuilds.Unqueue(request.PrefabPath);

                var requeued = _bundleBuilds.Queue(
                    Replaced(request.PrefabPath, entry.Path, newFile, oldFile),
                    request.BundleName,
                    request.ItemId);

                if (!requeued.IsSuccess)
                {
                    _logger.LogWarning(
                        $"[AssetLibrary] {entry.Path} was queued for a bundle build; queuing it again at its new path failed: {requeued.Error}");
                }

                _loadBundlesUseCase.Execute();
            }

            // The review Editor's own clone, and the Editor when it holds this one.
            string shownClone = _itemReviewStore.ShownClone?.PrefabPath;
            string prefabPath = _prefabEditStore.PrefabPath;

            if (EndsWith(prefabPath, entry.Path))
            {
                string moved = Replaced(prefabPath, entry.Path, newFile, oldFile);
                var read = _prefabEditor.Read(moved);
                if (read.IsSuccess)
                {
                    _prefabEditStore.Renamed(read.Value, null);
                }
                else
                {
                    _prefabEditStore.LoadFailed(moved, read.Error);
                }
            }

            if (EndsWith(shownClone, entry.Path))
            {
                _itemReviewStore.ClonePathChanged(Replaced(shownClone, entry.Path, newFile, oldFile));
            }
        }

        private static string Replaced(string path, string oldRelative, string newFile, string oldFile)
        {
            string slashed = path.Replace('\\', '/');
            string oldSlashed = oldFile.Replace('\\', '/');
            if (string.Equals(slashed, oldSlashed, System.StringComparison.OrdinalIgnoreCase))
            {
                return newFile;
            }

            string directory = slashed.Substring(0, slashed.Length - oldRelative.Length);
            string tail = newFile.Replace('\\', '/').Substring(oldSlashed.Length - oldRelative.Length);
            return directory + tail;
        }

        private static bool EndsWith(string path, string relative)
        {
            return path != null && relative != null
                   && path.Replace('\\', '/').EndsWith("/" + relative, System.StringComparison.OrdinalIgnoreCase);
        }

        private static Slot? SlotOf(ReviewItem item)
        {
            string slotId = item?.Item?.slots?.FirstOrDefault(slot => slot != null)?.slot_id;
            return slotId == null ? (Slot?)null : SlotRegistry.FromDbId(slotId);
        }
    }
}
