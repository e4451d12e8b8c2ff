using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>What a copy moved &#x2014; what the line after it tells the designer.</summary>
    public sealed class WorkspaceCopy
    {
        /// <summary>Files written, metas included.</summary>
        public int Copied { get; init; }

        /// <summary>Files already in the working folder, kept as they were.</summary>
        public int Kept { get; init; }

        /// <summary>Files already under that name and GUID in the project.</summary>
        public int InProject { get; init; }

        /// <summary>Scripts and assemblies that weren't copied.</summary>
        public int CodeLeftOut { get; init; }
    }

    /// <summary>
    /// Work shared by copying one asset and copying a whole folder: which files to take, which
    /// scripts to leave behind, which to leave where they are, and how to put them in the
    /// working folder.
    /// </summary>
    internal static class WorkspaceCopier
    {
        /// <summary>
        /// The files missing from the working folder whose GUID the project already has under
        /// their name: a name alone says nothing about whether the file is the same one.
        /// </summary>
        public static ISet<string> InProject(ISourceFiles sourceFiles, ILocalFolders localFolders, string toRoot, IReadOnlyList<SourceAssetFile> files)
            => files.Where(file => file.Guid != null && !localFolders.FileExists(SourceAssets.Join(toRoot, file.Path))
                                                     && sourceFiles.ProjectHasAsset(SourceAssets.Join(toRoot, file.Path), file.Guid))
                    .Select(file => file.Path)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Copies <paramref name="files"/> (plus <paramref name="folderMetas"/>)
        /// from one checkout folder to the same path in the other, skipping those already in the project.
        /// </summary>
        public static WorkspaceCopy Copy(ISourceFiles sourceFiles, string fromRoot, string toRoot,
            IReadOnlyList<SourceAssetFile> files, IReadOnlyList<string> folderMetas,
            int codeLeftOut, ISet<string> inProject, out string error)
        {
            int copied = 0, kept = 0;
            error = null;

            foreach (var file in files.Where(file => !inProject.Contains(file.Path)))
            {
                var result = sourceFiles.Copy(SourceAssets.Join(fromRoot, file.Path), SourceAssets.Join(toRoot, file.Path));
                if (!result.IsSuccess)
                {
                    error = "Couldn't copy " + file.Path + ": " + result.Error;
                    break;
                }
                if (!result.Value)
                {
                    kept++;
                    continue;
                }
                copied++;
                // An asset with its guid gone becomes a new one the project copy doesn't point at.
                if (file.HasMeta)
                {
                    var meta = sourceFiles.Copy(SourceAssets.Join(fromRoot, file.Path + ".meta"), SourceAssets.Join(toRoot, file.Path + ".meta"));
                    if (!meta.IsSuccess)
                    {
                        error = "Couldn't copy " + file.Path + ".meta: " + meta.Error;
                        break;
                    }
                }
            }

            // A folder's own meta copies once everything in it has, and only when nothing failed.
            foreach (var path in error == null ? folderMetas ?? Array.Empty<string>() : Array.Empty<string>())
            {
                var meta = sourceFiles.Copy(SourceAssets.Join(fromRoot, path), SourceAssets.Join(toRoot, path));
                if (!meta.IsSuccess)
                {
                    error = "Couldn't copy " + path + ": " + meta.Error;
                    break;
                }
            }

            return new WorkspaceCopy { Copied = copied, Kept = kept, InProject = inProject.Count, CodeLeftOut = codeLeftOut };
        }

        /// <summary>
        /// What <paramref name="folder"/> holds, sorted: the files to copy, how many scripts
        /// are left out, and the folders' metas that matter.
        /// </summary>
        public static (List<SourceAssetFile> Files, List<string> FolderMetas, int CodeLeftOut) PlanFolder(ISourceFiles sourceFiles, string folder)
        {
            var names = sourceFiles.ListFiles(folder);
            var present = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

            // A folder's meta rides along only when something under it is being copied: without
            // it the copy brings a new folder, and every asset in it comes along as a new one.
            var hasContents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in names)
                for (var parent = AssetPaths.ParentOf(path); parent.Length > 0 && hasContents.Add(parent); parent = AssetPaths.ParentOf(parent)) { }

            var files = new List<SourceAssetFile>();
            var folderMetas = new List<string>();
            int codeLeftOut = 0;
            foreach (var path in names)
            {
                if (string.Equals(SourceAssets.ExtensionOf(path), ".meta", StringComparison.OrdinalIgnoreCase))
                {
                    if (hasContents.Contains(path[..^".meta".Length]))
                        folderMetas.Add(path);
                    continue;
                }
                if (SourceAssets.IsCode(path))
                {
                    codeLeftOut++;
                    continue;
                }
                if (!LibraryScanner.IsSynced(path)) continue;

                var metaPath = path + ".meta";
                var hasMeta = present.Contains(metaPath);
                var guid = hasMeta ? SourceAssets.GuidOf(sourceFiles.ReadText(SourceAssets.Join(folder, metaPath))) : null;
                files.Add(new SourceAssetFile { Path = path, Guid = guid, HasMeta = hasMeta });
            }
            return (files, folderMetas, codeLeftOut);
        }
    }

    /// <summary>
    /// Copies an asset that's only in the checkout into the working folder, so the designer can
    /// edit it there. Writes its files and metas there, never into the checkout.
    /// </summary>
    public sealed class CopyAssetToWorkspaceUseCase
    {
        private readonly ISourceFiles _sourceFiles;
        private readonly ILocalFolders _localFolders;
        private readonly AssetLibraryStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly SelectAssetUseCase _selectAssetUseCase;
        private readonly CloneReviewItemUseCase _cloneReviewItemUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public CopyAssetToWorkspaceUseCase(ISourceFiles sourceFiles, ILocalFolders localFolders,
            AssetLibraryStore store, ItemReviewStore itemReviewStore, ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SelectAssetUseCase selectAssetUseCase, CloneReviewItemUseCase cloneReviewItemUseCase,
            SessionStore sessionStore, ILogger logger)
        {
            _sourceFiles = sourceFiles;
            _localFolders = localFolders;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _selectAssetUseCase = selectAssetUseCase;
            _cloneReviewItemUseCase = cloneReviewItemUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Possible for an administrator with a checkout, a working folder and an entry in the
        /// checkout selected &#x2014; or an item entry whose files haven't been copied in yet.
        /// </summary>
        public bool CanCopy()
        {
            if (!_sessionStore.IsAdmin || _store.IsBusy || _store.WorkingRoot == null) return false;
            if (_store.SelectedFolder is { } folder)
                return (folder.IsPulled || (_store.Index.DvcFolderOf(folder.Path)?.IsPulled ?? false)) && _store.AssetsRoot != null;

            var entry = _store.SelectedEntry;
            if (entry == null) return false;
            if (entry.Kind == AssetKind.Item)
                return _itemReviewStore.ShownItemId == entry.Item.Id
                    && _itemReviewStore.ShownClone == null && _itemReviewStore.ShownBuiltBundle == null && !_itemReviewStore.IsCloning;
            return entry.InCheckout && !entry.InWorkspace && _store.AssetsRoot != null;
        }

        public async Task<Result<WorkspaceCopy>> ExecuteAsync()
        {
            if (!_sessionStore.IsAdmin) return Result<WorkspaceCopy>.Fail(Localizable.Text("Copying assets is for admins only."));
            if (!CanCopy()) return Result<WorkspaceCopy>.Fail(Localizable.Text("Choose something in the checkout to copy."));

            var entry = _store.SelectedEntry;
            if (entry?.Kind == AssetKind.Item) return await CloneItemAsync();

            var folder = _store.SelectedFolder;
            if (folder == null)
            {
                var copied = await CopyEntryAsync(entry);
                if (copied.IsSuccess) await _selectAssetUseCase.SetPreviewSourceAsync(PreviewSource.WorkingCopy);
                return copied;
            }

            var fromRoot = SourceAssets.Join(_store.AssetsRoot, folder.Path);
            var toRoot = SourceAssets.Join(_store.WorkingRoot, folder.Path);
            _store.Begin(AssetOperation.Copying);

            try
            {
                var plan = await Task.Run(() => WorkspaceCopier.PlanFolder(_sourceFiles, fromRoot));
                var inProject = WorkspaceCopier.InProject(_sourceFiles, _localFolders, toRoot, plan.Files);
                string error = null;
                var copy = await Task.Run(() => WorkspaceCopier.Copy(_sourceFiles, fromRoot, toRoot, plan.Files, plan.FolderMetas, plan.CodeLeftOut, inProject, out error));
                return await FinishAsync(folder.Path, toRoot, copy, error);
            }
            catch (Exception exception)
            {
                _logger.LogError($"[AssetLibrary] Copying {folder.Path} failed: {exception}");
                return Fail("Copying failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Copies <paramref name="entry"/>'s files to the working folder, leaving its scripts out.
        /// </summary>
        public async Task<Result<WorkspaceCopy>> CopyEntryAsync(AssetEntry entry)
        {
            if (!_sessionStore.IsAdmin) return Result<WorkspaceCopy>.Fail(Localizable.Text("Copying assets is for admins only."));
            if (entry == null || !entry.InCheckout || entry.Path == null || _store.AssetsRoot == null || _store.WorkingRoot == null)
                return Result<WorkspaceCopy>.Fail(Localizable.Text("Choose something in the checkout to copy."));

            var dvcFolder = entry.DvcFolder ?? entry.Folder;
            var fromRoot = SourceAssets.Join(_store.AssetsRoot, dvcFolder);
            var toRoot = SourceAssets.Join(_store.WorkingRoot, dvcFolder);
            _store.Begin(AssetOperation.Copying);

            try
            {
                var relative = AssetPaths.RelativeTo(entry.Path, dvcFolder);
                var plan = await Task.Run(() => SourceAssets.PlanFile(_sourceFiles, fromRoot, relative));
                if (plan.Outcome != SourceAssets.CopyOutcome.Ready)
                    return Fail(Localizable.Text("It isn't in the checkout any more: refresh the list."));

                var inProject = WorkspaceCopier.InProject(_sourceFiles, _localFolders, toRoot, plan.Files);
                string error = null;
                var copy = await Task.Run(() => WorkspaceCopier.Copy(_sourceFiles, fromRoot, toRoot, plan.Files, Array.Empty<string>(), plan.CodeLeftOut, inProject, out error));
                return await FinishAsync(entry.Path, toRoot, copy, error);
            }
            catch (Exception exception)
            {
                _logger.LogError($"[AssetLibrary] Copying {entry.Path} failed: {exception}");
                return Fail("Copying failed: " + exception.Message);
            }
        }

        private async Task<Result<WorkspaceCopy>> FinishAsync(string what, string toRoot, WorkspaceCopy copy, string error)
        {
            // Whatever was copied is imported, even when the copy stopped part way.
            _sourceFiles.ImportCopies(toRoot);

            if (error != null)
            {
                _logger.LogWarning($"[AssetLibrary] Copying {what} stopped after {copy.Copied} files: {error}");
                await _scanAssetLibraryUseCase.ExecuteAsync();
                return Fail(error);
            }
            _logger.Log($"[AssetLibrary] Copied {what} to {toRoot}: {copy.Copied} files copied, {copy.Kept} kept, {copy.InProject} already in the project, {copy.CodeLeftOut} scripts left out.");
            _store.Finished(Summary(copy));
            await _scanAssetLibraryUseCase.ExecuteAsync();
            return Result<WorkspaceCopy>.Ok(copy);
        }

        /// <summary>
        /// An item entry: clones the shown review item into the working folder, or makes a prefab
        /// from its bundle when it has no source.
        /// </summary>
        private async Task<Result<WorkspaceCopy>> CloneItemAsync()
        {
            _store.Begin(AssetOperation.Copying);

            var copied = await _cloneReviewItemUseCase.ExecuteAsync();
            if (!copied.IsSuccess)
            {
                // Sources missing are explained by the checkout banner, not in the status line.
                if (_itemReviewStore.MissingSources != null) _store.Finished(null);
                else _store.Failed(copied.Error);
                return Result<WorkspaceCopy>.Fail(copied.Error);
            }
            var copy = new WorkspaceCopy { Copied = copied.Value.FilesCopied, Kept = copied.Value.FilesKept, InProject = copied.Value.FilesInProject, CodeLeftOut = copied.Value.CodeLeftOut };
            _store.Finished(copied.Value.SourcePath != null ? Summary(copy) : Localizable.Text("Made a prefab from its bundle in the working folder."));
            // The preview follows the copy: what the designer asked for is what they're shown.
            _store.PreviewSourceChosen(PreviewSource.WorkingCopy);
            await _scanAssetLibraryUseCase.ExecuteAsync();
            return Result<WorkspaceCopy>.Ok(copy);
        }

        private static string Summary(WorkspaceCopy copy)
        {
            var parts = new List<string> { copy.Copied == 1 ? "1 file copied" : $"{copy.Copied} files copied" };
            if (copy.Kept > 0) parts.Add($"{copy.Kept} already there, kept");
            if (copy.InProject > 0) parts.Add($"{copy.InProject} already in the project");
            if (copy.CodeLeftOut > 0) parts.Add($"{copy.CodeLeftOut} scripts left out");
            return string.Join(", ", parts) + ".";
        }

        private Result<WorkspaceCopy> Fail(string error)
        {
            _store.Failed(error);
            return Result<WorkspaceCopy>.Fail(error);
        }
    }
}
