using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// copies the changed files of a working folder into the DVC checkout and runs dvc add and
    /// dvc push on it, then links the folder's registry items, deletes the working copy and
    /// rescans. One step failing aborts without deleting anything. The pointer file still has
    /// to be committed in git to be shared.
    /// </summary>
    public sealed partial class SyncAssetFolderUseCase
    {
        private readonly IDvcClient _dvcClient;
        private readonly ISourceFiles _sourceFiles;
        private readonly RegistryFolders _registryFolders;
        private readonly AssetLibraryStore _store;
        private readonly DvcStore _dvcStore;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly PrefabEditStore _prefabEditStore;
        private readonly LoadDvcUseCase _loadDvcUseCase;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly LoadItemReviewUseCase _loadItemReviewUseCase;
        private readonly ClearReviewItemUseCase _clearReviewItemUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;
        private CancellationTokenSource _cancellation;
        private DvcSyncPlan _pushPending;

        public SyncAssetFolderUseCase(
            IDvcClient dvcClient,
            ISourceFiles sourceFiles,
            RegistryFolders registryFolders,
            AssetLibraryStore store,
            DvcStore dvcStore,
            ItemReviewStore itemReviewStore,
            PrefabEditStore prefabEditStore,
            LoadDvcUseCase loadDvcUseCase,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            LoadItemReviewUseCase loadItemReviewUseCase,
            ClearReviewItemUseCase clearReviewItemUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _dvcClient = dvcClient;
            _sourceFiles = sourceFiles;
            _registryFolders = registryFolders;
            _store = store;
            _dvcStore = dvcStore;
            _itemReviewStore = itemReviewStore;
            _prefabEditStore = prefabEditStore;
            _loadDvcUseCase = loadDvcUseCase;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _loadItemReviewUseCase = loadItemReviewUseCase;
            _clearReviewItemUseCase = clearReviewItemUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public bool CanPushAgain => _pushPending != null && _store.SyncPhase == DvcSyncPhase.Failed;

        /// <summary>
        /// the folder in mind: the one selected, or the DVC folder the selected item is in,
        /// as long as its working copy has changes
        /// </summary>
        public AssetFolder Target()
        {
            var path = _store.SelectedFolder != null ? _store.SelectedFolder.Path : _store.SelectedEntry?.Path ?? _store.SelectedEntry?.Folder;
            var folder = path != null ? _store.Index.DvcFolderOf(path) : null;
            return folder != null && folder.Divergence?.HasChanges == true ? folder : null;
        }

        public bool CanSync => _sessionStore.IsAdmin && !_store.IsBusy
            && _store.SyncPhase == DvcSyncPhase.Idle && DvcRoot() != null && Target() != null;

        /// <summary>
        /// what the confirmation window lists: refused when the folder can't be synced now or
        /// none of its prefabs is linked to a registry item
        /// </summary>
        public Result<DvcSyncPlan> Prepare()
        {
            if (!_sessionStore.IsAdmin)
                return Result<DvcSyncPlan>.Fail(Localizable.Text("Syncing to DVC is for admins only."));

            if (!CanSync)
                return Result<DvcSyncPlan>.Fail(Localizable.Text("Choose a folder whose working copy has changes."));

            var folder = Target();
            var refusal = Refusal(folder);
            if (refusal != null)
            {
                _store.Failed(refusal);
                return Result<DvcSyncPlan>.Fail(refusal);
            }

            var plan = PlanFor(folder);
            if (plan.Prefabs.Count == 0)
            {
                var problem = $"No prefab in {folder.Path} is linked to a registry item, so nothing in it would go to DVC: set one's registry item first (Set Registry Item, or its Create New).";
                _store.Failed(problem);
                return Result<DvcSyncPlan>.Fail(problem);
            }

            _store.SyncPlanned(plan);
            return Result<DvcSyncPlan>.Ok(plan);
        }

        /// <summary>
        /// closes the window unless a sync is running
        /// </summary>
        public void Cancel()
        {
            if (_store.SyncPhase == DvcSyncPhase.Running)
                return;

            _pushPending = null;
            _store.SyncClosed();
        }

        /// <summary>
        /// from the Stop button of the window: asks what is running to end
        /// </summary>
        public void Stop()
        {
            _cancellation?.Cancel();
        }

        public async Task<Result<bool>> ExecuteAsync()
        {
            if (!_sessionStore.IsAdmin)
                return Result<bool>.Fail(Localizable.Text("Syncing to DVC is for admins only."));

            var asked = _store.SyncPlan;
            if (asked == null || _store.SyncPhase != DvcSyncPhase.Confirming)
                return Result<bool>.Fail(Localizable.Text("Nothing is waiting to be synced."));

            _loadDvcUseCase.Execute();
            var program = _dvcStore.Program;
            var repository = DvcRoot();
            if (program == null)
                return Fail(Localizable.Text("DVC wasn't found on this machine: locate it first."));

            if (repository == null)
                return Fail(Localizable.Text("No garvolin-asset-management checkout was found."));

            _store.BeginSyncing();
            _pushPending = null;
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;

            try
            {
                await _scanAssetLibraryUseCase.ExecuteAsync();

                // the folder may have moved on while the window was on screen: the same
                // refusals as Prepare, on what the scan knows now
                var folder = _store.Index.FindFolder(asked.Folder);
                if (folder?.Divergence is not { HasChanges: true })
                    return Fail(Localizable.Text("Nothing in it differs from DVC now."));

                var refusal = Refusal(folder);
                if (refusal != null)
                    return Fail(refusal);

                var plan = PlanFor(folder);
                if (plan.Prefabs.Count == 0)
                    return Fail(Localizable.Text("No prefab in it is linked to a registry item now."));

                // no file to send: there is nothing to run
                if (plan.Count == 0)
                    return await FinishAsync(plan, sent: false);

                var target = AssetPaths.Join("assets", plan.Folder);

                if (!plan.IsNew)
                {
                    // the checkout's copy has to be as DVC has it before it is overwritten
                    var status = await RunAsync(program, repository, new[] { "status", plan.PointerFile, "--json" }, token);
                    if (!status.IsSuccess)
                        return Fail(status.Error);

                    if (!IsClean(status.Value))
                        return Fail(Localizable.Text("The checkout's copy of the folder isn't as DVC has it (changed there, or not all pulled): put it right, or pull it, before syncing."));
                }

                // file IO: never on the main thread
                _store.SyncLine($"Copying {plan.Count} files to {target}…");
                var copied = await Task.Run(() => CopyBack(plan, token));
                if (copied != null)
                    return Fail(copied);

                var added = await RunAsync(program, repository, new[] { "add", target }, token, show: true);
                if (!added.IsSuccess)
                    return Fail(added.Error);

                _pushPending = plan;
                var pushed = await RunAsync(program, repository, new[] { "push", plan.PointerFile }, token, show: true);
                if (!pushed.IsSuccess)
                    return Fail(Localizable.Text("Added to DVC here, but the push failed: ") + pushed.Error);

                _pushPending = null;
                _logger.Log($"[DVC] Synced {plan.Count} files of {plan.Folder} to DVC ({plan.PointerFile}).");
                return await FinishAsync(plan, sent: true);
            }
            catch (Exception exception)
            {
                _logger.LogError($"[DVC] Syncing {asked.Folder} failed: {exception}");
                return Fail("Syncing failed: " + exception.Message);
            }
            finally
            {
                _cancellation?.Dispose();
                _cancellation = null;
            }
        }

        /// <summary>
        /// the push the last sync could not finish: only that command again
        /// </summary>
        public async Task<Result<bool>> PushAgainAsync()
        {
            if (!CanPushAgain)
                return Result<bool>.Fail(Localizable.Text("Nothing is waiting to be pushed."));

            var program = _dvcStore.Program;
            var repository = DvcRoot();
            var plan = _pushPending;
            if (program == null || repository == null)
                return Fail(Localizable.Text("DVC wasn't found on this machine: locate it first."));

            _store.BeginSyncing();
            _cancellation = new CancellationTokenSource();
            try
            {
                var pushed = await RunAsync(program, repository, new[] { "push", plan.PointerFile }, _cancellation.Token, show: true);
                if (!pushed.IsSuccess)
                    return Fail(Localizable.Text("The push failed again: ") + pushed.Error);

                _pushPending = null;
                _logger.Log($"[DVC] Pushed {plan.PointerFile}.");
                return await FinishAsync(plan, sent: true);
            }
            catch (Exception exception)
            {
                _logger.LogError($"[DVC] Pushing {plan.PointerFile} failed: {exception}");
                return Fail("Pushing failed: " + exception.Message);
            }
            finally
            {
                _cancellation?.Dispose();
                _cancellation = null;
            }
        }

        /// <summary>
        /// clean when status --json's last object line is an empty object
        /// </summary>
        public static bool IsClean(IReadOnlyList<string> output)
        {
            var last = output?.LastOrDefault(line => line.TrimStart().StartsWith("{", StringComparison.Ordinal));
            return last != null && last.Replace(" ", string.Empty) == "{}";
        }

        /// <summary>
        /// the rest of a sync that went through: the registry links, the working copy's
        /// deletion, the rescan of what is left, and the summary line (with what still wants
        /// doing by hand). The registry items are linked before anything is deleted.
        /// </summary>
        private async Task<Result<bool>> FinishAsync(DvcSyncPlan plan, bool sent)
        {
            var notes = new List<string>();
            var problems = new List<string>();
            await _scanAssetLibraryUseCase.ExecuteAsync();
            var linked = await _registryFolders.LinkItemsAsync(plan.Folder, notes, problems);

            // the shown item's prefab is in the folder about to be deleted
            if (Shows(plan.Folder))
                _clearReviewItemUseCase.Execute();

            var workFolder = SourceAssets.Join(_store.WorkingRoot, plan.Folder);
            var deleted = _sourceFiles.DeleteFolder(workFolder);
            if (deleted.IsSuccess)
                _logger.Log($"[DVC] Deleted the working copy of {plan.Folder} ({deleted.Value} files).");
            else
                problems.Add("its working copy couldn't be deleted (" + deleted.Error + "): delete " + workFolder + " by hand");

            // rescan what is left, and reload the review when items were linked
            await _scanAssetLibraryUseCase.ExecuteAsync();
            if (linked)
                await _loadItemReviewUseCase.ExecuteAsync();

            var summary = sent
                ? $"Sent {plan.Count} files to DVC, what {string.Join(", ", plan.Prefabs)} {(plan.Prefabs.Count == 1 ? "uses" : "use")}."
                : $"Nothing {string.Join(", ", plan.Prefabs)} {(plan.Prefabs.Count == 1 ? "uses" : "use")} differs from DVC: nothing was sent.";
            if (plan.LeftOut.Count > 0)
                summary += plan.LeftOut.Count == 1
                    ? " 1 file no bundle uses was left out."
                    : $" {plan.LeftOut.Count} files no bundle uses were left out.";

            if (deleted.IsSuccess)
                summary += $" The working copy of {plan.Folder} is deleted.";

            foreach (var note in notes)
                summary += " " + note;

            if (sent)
                summary += $" Commit {plan.PointerFile} in git to share it.";

            if (problems.Count > 0)
                summary += " But " + string.Join("; ", problems) + ".";

            _logger.Log("[DVC] " + summary);
            _store.SyncDone(summary);
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// why the folder can't be synced now: one of its prefabs is queued for a bundle build,
        /// or the Prefab tab has unsaved edits to a prefab in it
        /// </summary>
        private string Refusal(AssetFolder folder)
        {
            var queued = _store.Index.Entries
                .Where(entry => entry.Kind == AssetKind.Prefab && entry.InWorkspace
                    && AssetPaths.IsAtOrUnder(entry.Path, folder.Path))
                .ToList()
                .FirstOrDefault(entry => entry.BundleName != null && _store.QueuedBundles.ContainsKey(entry.BundleName));

            if (queued != null)
                return queued.Name + " is queued for a bundle build, which needs the working copy: leave play mode to build it, or cancel it, first.";

            if (_prefabEditStore.IsDirty && IsIn(_prefabEditStore.PrefabPath, folder.Path))
                return Localizable.Text("The Prefab tab has edits not saved: save or revert them first.");

            return null;
        }

        private bool Shows(string folder) => _itemReviewStore.ShownClone != null
            && IsIn(_itemReviewStore.ShownClone.PrefabPath, folder);

        /// <summary>
        /// under the working root, a path whose part below it starts with the folder; anywhere
        /// else, a path that holds the folder
        /// </summary>
        private bool IsIn(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder))
                return false;

            var normalized = path.Replace('\\', '/');
            var workRoot = _store.WorkingRoot?.Replace('\\', '/').TrimEnd('/');
            var marker = "/" + folder.Trim('/') + "/";

            return workRoot != null && normalized.StartsWith(workRoot + "/", StringComparison.OrdinalIgnoreCase)
                ? normalized[workRoot.Length..].StartsWith(marker, StringComparison.OrdinalIgnoreCase)
                : normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// working copy over the checkout's copy, file by file. File IO: on a worker thread.
        /// </summary>
        private string CopyBack(DvcSyncPlan plan, CancellationToken token)
        {
            var source = SourceAssets.Join(_store.WorkingRoot, plan.Folder);
            var target = SourceAssets.Join(_store.AssetsRoot, plan.Folder);
            foreach (var file in plan.Changed.Concat(plan.Added))
            {
                if (token.IsCancellationRequested)
                    return Localizable.Text("Stopped while copying: some files were copied to the checkout, nothing was added to DVC.");

                var copied = _sourceFiles.Replace(SourceAssets.Join(source, file), SourceAssets.Join(target, file));
                if (!copied.IsSuccess)
                    return "Couldn't copy " + file + " to the checkout: " + copied.Error;
            }

            return null;
        }

        private async Task<Result<IReadOnlyList<string>>> RunAsync(
            string program,
            string repository,
            IReadOnlyList<string> arguments,
            CancellationToken token,
            bool show = false)
        {
            _logger.Log("[DVC] dvc " + string.Join(" ", arguments) + " in " + repository);
            if (show)
                _store.SyncLine("dvc " + string.Join(" ", arguments));

            var run = await _dvcClient.RunAsync(program, repository, arguments, show ? _store.SyncLine : null, token);
            if (token.IsCancellationRequested)
                return Result<IReadOnlyList<string>>.Fail(Localizable.Text("Stopped."));

            if (!run.IsSuccess)
                _logger.LogWarning("[DVC] dvc " + arguments[0] + " failed: " + run.Error);

            return run;
        }

        /// <summary>
        /// the repository dvc is run in: none when a root is unknown or the repository is the
        /// assets root itself
        /// </summary>
        private string DvcRoot()
        {
            var repository = _store.Repository;
            return repository == null || _store.AssetsRoot == null || _store.WorkingRoot == null
                || SourceAssets.IsSameFolder(repository, _store.AssetsRoot)
                ? null
                : repository;
        }

        private Result<bool> Fail(string error)
        {
            _store.SyncFailed(error);
            return Result<bool>.Fail(error);
        }
    }
}
