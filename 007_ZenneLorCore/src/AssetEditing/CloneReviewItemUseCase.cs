/*
 * Copies whatever the item shown in review is built from into the working folder, either from its
 * matching source files or, as a fallback, out of its equipment bundle. ExecuteAsync checks admin
 * rights, the review store's state and both folders, then plans the source copy on a worker
 * thread. When no source prefab is found, it records the missing sources in the review store and
 * stops, so that CopyFromBundle or CancelBundleCopy answer that question later. A copy that runs
 * starts with BeginCloning on the review store, and its result, good or bad, passes through
 * Finish. Because the shown item can change during any await, IsStillShown compares the store with
 * the item id captured at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    //! Copies whatever the shown item is made of, out of the source folder, into the working copy,
    //!  so its look can be edited there.
    public sealed class CloneReviewItemUseCase
    {
        /// <summary>
        /// Describes the shown prefab and its materials, clones the shown item out of its bundle,
        /// and shows a copied source prefab.
        /// </summary>
        private readonly IItemPreviewer _itemPreviewer;
        private readonly ISourceFiles _sourceFiles;
        /// <summary>
        /// Shared state read by every check here (shown item, showing, clone, built bundle,
        /// cloning, missing sources); this class writes it through BeginCloning, SourcesNotFound,
        /// Cloned, CloneFailed and MissingSourcesClosed.
        /// </summary>
        private readonly ItemReviewStore _itemReviewStore;
        private readonly WorkingFolderStore _workingFolderStore;
        private readonly SourceFolderStore _sourceFolderStore;
        private readonly LoadWorkingFolderUseCase _loadWorkingFolderUseCase;
        private readonly LoadSourceFolderUseCase _loadSourceFolderUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public CloneReviewItemUseCase(IItemPreviewer itemPreviewer,
            ISourceFiles sourceFiles,
            ItemReviewStore itemReviewStore,
            WorkingFolderStore workingFolderStore,
            SourceFolderStore sourceFolderStore,
            LoadWorkingFolderUseCase loadWorkingFolderUseCase,
            LoadSourceFolderUseCase loadSourceFolderUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _itemPreviewer = itemPreviewer;
            _sourceFiles = sourceFiles;
            _itemReviewStore = itemReviewStore;
            _workingFolderStore = workingFolderStore;
            _sourceFolderStore = sourceFolderStore;
            _loadWorkingFolderUseCase = loadWorkingFolderUseCase;
            _loadSourceFolderUseCase = loadSourceFolderUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public async Task<Result<ItemCloneDto>> ExecuteAsync()
        {
            // These two checks return Result.Fail directly rather than through Fail, so the
            // store's clone state is left untouched, which matters while another copy is running.
            if (!_sessionStore.IsAdmin)
                return Result<ItemCloneDto>.Fail(
                    Localizable.Text("Editing items is for admins only."));

            if (_itemReviewStore.IsCloning)
                return Result<ItemCloneDto>.Fail(Localizable.Text("The item is being copied."));

            // A null id means nothing is selected; IsShowing means the selected item is still
            // loading, so there is nothing stable to copy yet.
            if (_itemReviewStore.ShownItemId == null || _itemReviewStore.IsShowing)
                return Fail(Localizable.Text("Choose an item in the list first."));

            if (_itemReviewStore.ShownClone != null)
                return Fail(Localizable.Text("This item is already being edited."));

            if (_itemReviewStore.ShownBuiltBundle != null)
                return Fail(Localizable.Text(
                    "Show its registry bundle to copy it: the new bundle is built from the working copy."));

            // Reloads both folder stores so that Exists and Path reflect the disk now, not an
            // earlier read.
            _loadWorkingFolderUseCase.Execute();
            _loadSourceFolderUseCase.Execute();

            if (!_workingFolderStore.Exists)
                return Fail(Localizable.Text("The working folder isn't there."));

            // A null source path is allowed: planning is then skipped and the flow goes straight
            // to the bundle question.
            if (_sourceFolderStore.Path != null && !_sourceFolderStore.Exists)
                return Fail(Localizable.Text("The source folder isn't there."));

            // Captured before the awaits below so IsStillShown can tell whether the user moved on
            // meanwhile.
            var itemId = _itemReviewStore.ShownItemId;
            var prefab = _itemPreviewer.DescribePrefab();
            if (prefab == null)
                return Fail(Localizable.Text("Choose an item in the list first."));

            _itemReviewStore.BeginCloning();
            Result<ItemCloneDto> cloned;
            try
            {
                var sourceRoot = _sourceFolderStore.Path;
                // Planning searches the source folder for the prefab by name and bundle path, so
                // it runs on the thread pool.
                var plan = sourceRoot == null ? null
                    : await Task.Run(() => SourceAssets.Plan(_sourceFiles, sourceRoot, prefab.Name, prefab.BundlePath));

                // While Plan ran, another item may have been shown; this failure still reaches
                // Finish and so is recorded by Fail.
                if (!IsStillShown(itemId))
                {
                    cloned = Result<ItemCloneDto>.Fail(
                        Localizable.Text("Another item was shown, so nothing was copied."));
                }
                else if (plan == null || plan.Outcome == SourceSearchOutcome.NotFound)
                    return AskAboutBundle(itemId, prefab, sourceRoot);
                else
                    cloned = await CopySourcesAsync(itemId, prefab, sourceRoot, plan);
            }
            catch (Exception error)
            {
                // Any exception from planning or copying is logged in full, while the result
                // carries only its message.
                _logger.LogError($"[ItemEdit] Copying item {itemId} failed: {error}");
                cloned = Result<ItemCloneDto>.Fail($"Copying the item failed: {error.Message}");
            }

            return Finish(itemId, cloned);
        }

        //! Copies the files out of the shown equipment bundle itself.
        //!  The fallback when the item's sources aren't in the source folder.
        public Result<ItemCloneDto> CopyFromBundle()
        {
            var missing = _itemReviewStore.MissingSources;

            if (!_sessionStore.IsAdmin)
                return Result<ItemCloneDto>.Fail(
                    Localizable.Text("Editing items is for admins only."));

            // MissingSources is the pending question that AskAboutBundle records; without it there
            // is no item to copy from a bundle.
            if (missing == null)
                return Result<ItemCloneDto>.Fail(Localizable.Text("Nothing is waiting to be copied."));

            // The user may have shown another item between the question and this answer.
            if (!IsStillShown(missing.ItemId))
                return Fail(Localizable.Text("Another item was shown, so nothing was copied."));

            _loadWorkingFolderUseCase.Execute();
            if (!_workingFolderStore.Exists)
                return Fail(Localizable.Text("The working folder isn't there."));

            _itemReviewStore.BeginCloning();
            Result<ItemCloneDto> cloned;
            try
            {
                // The bundle copy goes to the working folder root, not to a mirrored subfolder as
                // DestinationFor gives for source copies.
                cloned = _itemPreviewer.CloneShown(_workingFolderStore.Path);

                // SourceNotFound is true only if a source folder was set but held no match; with
                // no source folder at all it stays false.
                if (cloned.IsSuccess)
                    cloned = Result<ItemCloneDto>.Ok(
                        With(cloned.Value, sourceNotFound: missing.SourceFolder != null));
            }
            catch (Exception error)
            {
                _logger.LogError(
                    $"[ItemEdit] Copying item {missing.ItemId} from its bundle failed: {error}");
                cloned = Result<ItemCloneDto>.Fail($"Copying the item failed: {error.Message}");
            }

            return Finish(missing.ItemId, cloned);
        }

        /// <summary>
        /// Declines the pending bundle copy; with no question pending it does nothing and logs
        /// nothing.
        /// </summary>
        public void CancelBundleCopy()
        {
            if (_itemReviewStore.MissingSources == null)
                return;

            _logger.Log($"[ItemEdit] Didn't copy item {_itemReviewStore.MissingSources.ItemId} from its bundle.");
            _itemReviewStore.MissingSourcesClosed();
        }

        /// <summary>
        /// Records what was searched in the store and returns a failure without calling Finish or
        /// Fail, so the store holds the question rather than a clone error.
        /// </summary>
        private Result<ItemCloneDto> AskAboutBundle(string itemId, ItemPrefabDto prefab, string sourceRoot)
        {
            var itemFolder = _loadSourceFolderUseCase.FindItemFolder();

            // The item's pulled folder was searched only if it lies within the source folder.
            var sourcesAreInItemFolder = itemFolder.State == ItemFolderState.Pulled
                                        && sourceRoot != null
                                        && SourceAssets.RelativeFolder(itemFolder.Folder, sourceRoot) != null;

            _logger.Log(sourceRoot != null
                ? $"[ItemEdit] No prefab named '{prefab.Name}' in {sourceRoot} (its folder: {itemFolder.State} {itemFolder.RegistryPath}); asking before copying item {itemId} from its bundle."
                : $"[ItemEdit] No source folder (its folder: {itemFolder.State} {itemFolder.RegistryPath}); asking before copying item {itemId} from its bundle.");

            _itemReviewStore.SourcesNotFound(new MissingSources
            {
                ItemId = itemId,
                PrefabName = prefab.Name,
                SourceFolder = sourceRoot,
                ItemFolder = itemFolder,
                ItemFolderSearched = sourcesAreInItemFolder
            });
            return Result<ItemCloneDto>.Fail(
                Localizable.Text("No original files were found for it."));
        }

        /// <summary>
        /// On failure, logs a warning and records the error through Fail; on success, logs a
        /// summary and hands the clone to the store.
        /// </summary>
        private Result<ItemCloneDto> Finish(string itemId, Result<ItemCloneDto> cloned)
        {
            if (!cloned.IsSuccess)
            {
                _logger.LogWarning($"[ItemEdit] Couldn't copy item {itemId}: {cloned.Error}");
                return Fail(cloned.Error);
            }

            var clone = cloned.Value;
            // A set SourcePath means the copy came from source files, so file counts are logged;
            // otherwise it came from the bundle and mesh, material and texture counts are logged.
            _logger.Log(clone.SourcePath != null
                ? $"[ItemEdit] Copied item {itemId} from {clone.SourcePath} to {clone.PrefabPath}: {clone.FilesCopied} files copied, {clone.FilesKept} kept, {clone.FilesInProject} already in the project, {clone.CodeLeftOut} scripts left out{(clone.ShowsStandIn ? "; a stand-in shows" : string.Empty)}"
                : $"[ItemEdit] Copied item {itemId} from its bundle to {clone.PrefabPath}: {clone.Meshes} meshes, {clone.Materials} materials, {clone.Textures} textures");
            // Warnings may be null here; this is treated as no warnings.
            foreach (var warning in clone.Warnings ?? Array.Empty<string>())
                _logger.LogWarning($"[ItemEdit] {warning}");

            // The store receives the clone together with the materials the previewer now
            // describes.
            _itemReviewStore.Cloned(clone, _itemPreviewer.DescribeMaterials());
            return cloned;
        }

        private async Task<Result<ItemCloneDto>> CopySourcesAsync(string itemId, ItemPrefabDto prefab,
            string sourceRoot, SourceCopyPlan plan)
        {
            // At most three candidates are named; for example, five matches list the first three
            // followed by an ellipsis.
            if (plan.Outcome == SourceSearchOutcome.Ambiguous)
                return Result<ItemCloneDto>.Fail(
                    $"Several prefabs in the source folder are named '{prefab.Name}': {string.Join(", ", plan.Candidates.Take(3))}{(plan.Candidates.Count > 3 ? ", …" : string.Empty)}. Select a folder holding just one.");

            var destination = DestinationFor(sourceRoot);

            // Files the project already holds under their GUIDs aren't copied.
            var inProject = new HashSet<string>(plan.Files
                .Where(file => file.Path != plan.PrefabFile
                               && file.Guid != null
                               && _sourceFiles.ProjectHasAsset(destination, file.Guid))
                .Select(file => file.Path),
                StringComparer.OrdinalIgnoreCase);

            // The prefab file never goes into inProject, so when it is in the plan it is always
            // passed to Copy; path matching ignores case.
            var toCopy = plan.Files.Where(file => !inProject.Contains(file.Path)).ToList();
            // Copy stops at the first failed file, and files copied before it stay in the working
            // folder.
            var copied = await Task.Run(() => Copy(toCopy, sourceRoot, destination));

            if (copied.error != null)
                return Result<ItemCloneDto>.Fail(copied.error);

            // The files remain copied, but the new prefab isn't shown over an item the user
            // switched to.
            if (!IsStillShown(itemId))
                return Result<ItemCloneDto>.Fail(
                    Localizable.Text("Another item was shown; its files were copied but it isn't shown."));

            var built = _itemPreviewer.ShowSourceCopy(SourceAssets.Join(destination, plan.PrefabFile));
            if (!built.IsSuccess)
                return built;

            // FilesInProject counts the files skipped above, so copied, kept and in-project files
            // together add up to the plan's file count.
            return Result<ItemCloneDto>.Ok(new ItemCloneDto
            {
                PrefabPath       = built.Value.PrefabPath,
                SourcePath       = SourceAssets.Join(sourceRoot, plan.PrefabFile),
                ShowsStandIn     = built.Value.ShowsStandIn,
                FilesCopied      = copied.Copied,
                FilesKept        = copied.Kept,
                FilesInProject   = inProject.Count,
                CodeLeftOut      = plan.CodeLeftOut,
                Warnings         = built.Value.Warnings ?? Array.Empty<string>()
            });
        }

        //! The working copy folder mirroring the source folder: its path relative to the source
        //!  assets folder, under the working folder, or the working folder itself.
        private string DestinationFor(string sourceRoot)
        {
            var workingRoot = _workingFolderStore.Path;
            var assetRepository = _sourceFolderStore.AssetRepository;
            // With no asset repository set, sourceAssets is null and RelativeFolder is given null
            // as its base.
            var sourceAssets = assetRepository == null ? null : SourceAssets.InFolder(assetRepository, SourceAssets.RepositoryAssetsFolder);

            var mirrored = SourceAssets.RelativeFolder(sourceRoot, sourceAssets);
            // A null or empty relative folder puts the files straight into the working root.
            return string.IsNullOrEmpty(mirrored) ? workingRoot : SourceAssets.Join(workingRoot, mirrored);
        }

        //! Copies the files, with their .meta, and says how many were copied and how many were
        //!  kept as they were.
        private (int Copied, int Kept, string error) Copy(IReadOnlyList<SourceAssetFile> files,
            string sourceRoot, string workingRoot)
        {
            // Counts only main files; .meta copies are not counted.
            var copied = 0;
            var kept = 0;
            foreach (var file in files)
            {
                var copy = _sourceFiles.Copy(SourceAssets.Join(sourceRoot, file.Path),
                    SourceAssets.Join(workingRoot, file.Path));
                if (!copy.IsSuccess)
                    return (copied, kept, $"Couldn't copy {file.Path}: {copy.Error}");

                // A false value means the copy call left the target as it was; the file counts as
                // kept and its .meta is not copied.
                if (!copy.Value)
                {
                    kept++;
                    continue;
                }

                copied++;
                // For example, three files where one is kept and two are copied with their .meta
                // give Copied 2 and Kept 1.
                if (!file.HasMeta)
                    continue;

                copy = _sourceFiles.Copy(SourceAssets.Join(sourceRoot, file.Path + ".meta"),
                    SourceAssets.Join(workingRoot, file.Path + ".meta"));
                if (!copy.IsSuccess)
                    return (copied, kept, $"Couldn't copy {file.Path}.meta: {copy.Error}");
            }

            // A null error tells the caller that every file was handled.
            return (copied, kept, null);
        }

        /// <summary>
        /// Repeats ExecuteAsync's early checks against the captured id: the same item, no longer
        /// loading, with no clone and no built bundle shown.
        /// </summary>
        private bool IsStillShown(string itemId) =>
            _itemReviewStore.ShownItemId == itemId && !_itemReviewStore.IsShowing
            && _itemReviewStore.ShownClone == null && _itemReviewStore.ShownBuiltBundle == null;

        /// <summary>
        /// Builds a new dto with the listed properties copied from clone and only SourceNotFound
        /// set from the argument.
        /// </summary>
        private static ItemCloneDto With(ItemCloneDto clone, bool sourceNotFound) => new ItemCloneDto
        {
            PrefabPath       = clone.PrefabPath,
            SourcePath       = clone.SourcePath,
            SourceNotFound   = sourceNotFound,
            ShowsStandIn     = clone.ShowsStandIn,
            FilesCopied      = clone.FilesCopied,
            FilesKept        = clone.FilesKept,
            FilesInProject   = clone.FilesInProject,
            CodeLeftOut      = clone.CodeLeftOut,
            Meshes           = clone.Meshes,
            Materials        = clone.Materials,
            Textures         = clone.Textures,
            Warnings         = clone.Warnings
        };

        /// <summary>
        /// Unlike a direct Result.Fail, this also records the error in the review store.
        /// </summary>
        private Result<ItemCloneDto> Fail(string error)
        {
            _itemReviewStore.CloneFailed(error);
            return Result<ItemCloneDto>.Fail(error);
        }
    }
}
