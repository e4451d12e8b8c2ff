/*
 * Copies single files and batches of missing files between the checkout's copy of the compared
 * folder and the working copy, then refreshes whatever shows them. Each public action first calls
 * its refusal method, which reads the current comparison from the DVC folder store and returns a
 * localized reason or null; the action runs only on null. The copying runs on a worker thread
 * after the library store and the folder store are both marked as busy, and Done or Fail then
 * reports the end to both. Afterwards the library is rescanned and the folder compared again, so
 * the next refusal reads the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    // Copies files between the two trees the DVC comparison shows. Save to DVC puts the working copy's
    // file into the checkout's copy of its folder. Restore takes DVC's file back into the working copy,
    // either over an existing one or as a new file together with its .meta. The .meta files of the
    // path's folders come along when the source has them. Copy Missing brings every file that only DVC
    // has into the working copy. Code (.cs/.dll) is never copied.
    public sealed class CopyDvcFileUseCase
    {
        private readonly ISourceFiles _sourceFiles;
        private readonly AssetLibraryStore _libraryStore;
        /// <summary>
        /// Holds the comparison that every refusal, plan and action reads; each action ends by
        /// having _compareUseCase replace it.
        /// </summary>
        private readonly DvcFolderStore _store;
        private readonly PrefabEditStore _prefabEditStore;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly ScanAssetLibraryUseCase _scanUseCase;
        private readonly CompareDvcFolderUseCase _compareUseCase;
        private readonly LoadPrefabEditUseCase _loadPrefabEditUseCase;
        private readonly SelectAssetUseCase _selectAssetUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public CopyDvcFileUseCase(
            ISourceFiles sourceFiles,
            AssetLibraryStore libraryStore,
            DvcFolderStore store,
            PrefabEditStore prefabEditStore,
            ItemReviewStore itemReviewStore,
            ScanAssetLibraryUseCase scanUseCase,
            CompareDvcFolderUseCase compareUseCase,
            LoadPrefabEditUseCase loadPrefabEditUseCase,
            SelectAssetUseCase selectAssetUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _sourceFiles = sourceFiles;
            _libraryStore = libraryStore;
            _store = store;
            _prefabEditStore = prefabEditStore;
            _itemReviewStore = itemReviewStore;
            _scanUseCase = scanUseCase;
            _compareUseCase = compareUseCase;
            _loadPrefabEditUseCase = loadPrefabEditUseCase;
            _selectAssetUseCase = selectAssetUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        // The two directions' refusals. Save needs the working copy's file and the checkout; Restore
        // needs DVC's file pulled here, because a folder of just pointers can't be copied from.
        public string SaveRefusal(string path)
        {
            DvcFolderComparison comparison;
            DvcFileComparison file;
            // Refusal also hands back the comparison and the file it found, so only the checks
            // that are Save's own follow.
            string refusal = Refusal(path, out comparison, out file);
            if (refusal != null)
            {
                return refusal;
            }

            // Save copies from the working copy, so a file that only DVC has can't go this way.
            if (!file.InWorkspace)
            {
                return Localizable.Text("The working copy hasn't it: Restore copies it there.");
            }

            if (!DvcFolders.HasCheckout(_libraryStore))
            {
                return Localizable.Text("Saving to DVC needs the garvolin-asset-management checkout.");
            }

            // Whatever this returns is the answer, and null means Save may go ahead.
            return DvcFolders.IncompleteRefusal(comparison);
        }

        public string RestoreRefusal(string path)
        {
            string refusal = Refusal(path, out DvcFolderComparison comparison, out DvcFileComparison file);
            if (refusal != null)
            {
                return refusal;
            }

            if (!file.InDvc)
            {
                return Localizable.Text("DVC hasn't it: Save to DVC copies it there.");
            }

            if (file.Push == DvcPushState.NotHere)
            {
                return Localizable.Text("It isn't pulled here: pull the folder from DVC first.");
            }

            // Unlike Save, Restore makes no checkout or completeness check; Refusal has already
            // made sure both roots are known.
            return null;
        }

        public async Task<Result<string>> SaveAsync(string path)
        {
            // The refusal is checked again here, so a call made without asking first still fails
            // with its reason.
            string refusal = SaveRefusal(path);
            if (refusal != null)
            {
                return Result<string>.Fail(refusal);
            }

            // The path is relative to the compared folder, which sits under both roots: for folder
            // "Props" and path "Chairs/oak.prefab", the copy goes from the working root's
            // Props/Chairs/oak.prefab to the assets root's Props/Chairs/oak.prefab.
            string folder = _store.Comparison.Folder;
            string name = AssetPaths.NameOf(path);
            Result<int> copy = await CopyAsync(
                SourceAssets.Join(_libraryStore.WorkingRoot, folder),
                SourceAssets.Join(_libraryStore.AssetsRoot, folder),
                path);
            // CopyAsync has already marked both stores busy, so a failure goes through Fail, which
            // ends that state in both.
            if (!copy.IsSuccess)
            {
                return Fail("Couldn't save " + name + " to the checkout: " + copy.Error);
            }

            string message = "Saved " + name + " to the checkout's copy of " + folder
                + ": Push to DVC sends it.";
            // The count covers the folder .meta files that were added, plus the file and its
            // .meta.
            _logger.Log(string.Format("[DVC] Saved {0}/{1} to the checkout ({2} files).",
                folder, path, copy.Value));
            Done(message);
            // Comparing again lets the next refusal and the push count work from the saved file.
            await _compareUseCase.ExecuteAsync(folder);
            return Result<string>.Ok(message);
        }

        public async Task<Result<string>> RestoreAsync(string path)
        {
            string refusal = RestoreRefusal(path);
            if (refusal != null)
            {
                return Result<string>.Fail(refusal);
            }

            DvcFolderComparison comparison = _store.Comparison;
            string folder = comparison.Folder;
            string name = AssetPaths.NameOf(path);
            // This is read before the copy, because once the file exists in the working copy it
            // can't be told apart; it only picks the message.
            bool added = !comparison.Find(path).InWorkspace;
            string workingCopy = SourceAssets.Join(_libraryStore.WorkingRoot, folder);
            // The direction is the reverse of Save's, from the assets root into the working root.
            Result<int> copy = await CopyAsync(
                SourceAssets.Join(_libraryStore.AssetsRoot, folder),
                workingCopy,
                path);
            if (!copy.IsSuccess)
            {
                return Fail("Couldn't restore " + name + " from DVC: " + copy.Error);
            }

            _logger.Log(string.Format("[DVC] Restored {0}/{1} from the checkout ({2} files).",
                folder, path, copy.Value));

            // Let the project import what was just copied into the working copy.
            _sourceFiles.ImportCopies(workingCopy);

            string message = added
                ? "Copied " + name + " from DVC into the working copy."
                : "Restored " + name + " from DVC: the working copy's changes to it are gone.";
            Done(message);

            // The item shown for review is refreshed when it lies in the restored folder.
            if (DvcFolders.IsInWorkingCopy(_itemReviewStore.ShownClone?.PrefabPath, _libraryStore.WorkingRoot, folder))
            {
                await _selectAssetUseCase.RefreshAsync();
            }

            // The prefab editor reloads when its prefab lies in the restored folder.
            if (DvcFolders.IsInWorkingCopy(_prefabEditStore.PrefabPath, _libraryStore.WorkingRoot, folder))
            {
                _loadPrefabEditUseCase.Reload();
            }

            // Rescanning and comparing come last, after the review and editor refreshes.
            await _scanUseCase.ExecuteAsync();
            await _compareUseCase.ExecuteAsync(folder);
            return Result<string>.Ok(message);
        }

        // What Copy Missing would do under a folder of the comparison: the files only DVC has and that
        // are pulled here are copied; differing files, code and files not pulled are counted.
        public DvcCopyInPlan PlanCopyIn(string folder)
        {
            // Null only when nothing has been compared; CopyMissingRefusal checks for that before
            // it calls here, so its plan is never null.
            DvcFolderComparison comparison = _store.Comparison;
            if (comparison == null)
            {
                return null;
            }

            List<string> files = new List<string>();
            int notPulled = 0;
            int code = 0;
            int differ = 0;
            // CopyMissingRefusal lets an empty folder through, and CopyMissingAsync then names the
            // whole compared folder.
            foreach (DvcFileComparison file in comparison.Under(folder))
            {
                if (file.State == DvcFileState.Differs)
                {
                    differ++;
                }
                else if (file.State == DvcFileState.OnlyInDvc && !IsMeta(file.Path))
                {
                    if (SourceAssets.IsCode(file.Path))
                    {
                        code++;
                    }
                    else if (file.Push == DvcPushState.NotHere)
                    {
                        notPulled++;
                    }
                    else
                    {
                        files.Add(file.Path);
                    }
                }
            }

            return new DvcCopyInPlan { Files = files, NotPulled = notPulled, Code = code, Differ = differ };
        }

        public string CopyMissingRefusal(string folder)
        {
            DvcFolderComparison comparison = _store.Comparison;
            // The same first checks as Refusal, in the same order, but for a folder.
            if (!_sessionStore.IsAdmin)
            {
                return Localizable.Text("DVC is for admins only.");
            }

            if (_libraryStore.IsBusy)
            {
                return Localizable.Text("Something else is under way.");
            }

            if (comparison == null || _store.IsComparing)
            {
                return Localizable.Text("It's being compared.");
            }

            // A null or empty folder skips this check and stands for the whole comparison.
            if (!string.IsNullOrEmpty(folder) && !comparison.IsFolder(folder))
            {
                return Localizable.Text("Choose a folder in either tree.");
            }

            if (_libraryStore.AssetsRoot == null || _libraryStore.WorkingRoot == null)
            {
                return Localizable.Text("It needs both the checkout and the working folder.");
            }

            DvcCopyInPlan plan = PlanCopyIn(folder);
            // One file to copy is enough, even when others are unpulled or code.
            if (plan.Files.Count > 0)
            {
                return null;
            }

            // When nothing can be copied, the reason given is the first that applies: unpulled,
            // then code, then nothing missing.
            if (plan.NotPulled > 0)
            {
                return Localizable.Text("What only DVC has here isn't pulled: pull the folder from DVC first.");
            }

            if (plan.Code > 0)
            {
                return Localizable.Text("Only scripts and plug-ins are missing here: they aren't copied into the working folder (they'd clash with the project's).");
            }

            return Localizable.Text("The working copy has every file DVC has here.");
        }

        public async Task<Result<string>> CopyMissingAsync(string folder)
        {
            string refusal = CopyMissingRefusal(folder);
            if (refusal != null)
            {
                return Result<string>.Fail(refusal);
            }

            string dvcFolder = _store.Comparison.Folder;
            // The plan is built again from the same comparison the refusal just checked.
            DvcCopyInPlan plan = PlanCopyIn(folder);
            // Names what is copied in messages: for dvcFolder "Props" and folder "/Chairs/", the
            // trim gives "Props/Chairs".
            string what = string.IsNullOrEmpty(folder) ? dvcFolder : AssetPaths.Join(dvcFolder, folder.Trim('/'));
            string fromRoot = SourceAssets.Join(_libraryStore.AssetsRoot, dvcFolder);
            string toRoot = SourceAssets.Join(_libraryStore.WorkingRoot, dvcFolder);
            // Both stores are marked busy before the try; each path through it ends with Done or
            // Fail, which ends that state in both.
            _libraryStore.Begin(AssetOperation.CopyingDvcFile);
            _store.BeginAction();
            int copied = 0;
            Result<string> outcome;
            try
            {
                // A file whose GUID the project already has (renamed or moved there) is left out.
                Dictionary<string, string> guids = await Task.Run(() => plan.Files.ToDictionary(
                    path => path,
                    path => SourceAssets.GuidOf(_sourceFiles.ReadText(SourceAssets.Join(fromRoot, path + ".meta"))),
                    StringComparer.OrdinalIgnoreCase));
                // Runs on the calling thread, asking the project whether the target path already
                // has an asset with that GUID.
                HashSet<string> inProject = new HashSet<string>(
                    plan.Files.Where(path => guids[path] != null
                        && _sourceFiles.ProjectHasAsset(SourceAssets.Join(toRoot, path), guids[path])),
                    StringComparer.OrdinalIgnoreCase);
                // Only the files the project doesn't have go to the worker thread.
                CopyIn copy = await Task.Run(() => CopyMissing(
                    fromRoot, toRoot, plan.Files.Where(path => !inProject.Contains(path)).ToList()));
                // Set here because CopyMissing can't know it; the message reads it.
                copy.InProject = inProject.Count;
                copied = copy.Copied;
                // Runs even when the copy stopped early, so the files copied by then are still
                // imported.
                _sourceFiles.ImportCopies(toRoot);
                if (copy.Error != null)
                {
                    outcome = Fail("Copying from DVC into the working copy of " + what + " stopped after "
                        + Files(copy.Copied) + ": " + copy.Error);
                }
                else
                {
                    string message = CopyMissingMessage(what, plan, copy);
                    _logger.Log(string.Format(
                        "[DVC] Copied {0} missing files of {1} from the checkout ({2} there by then, {3} already in the project, {4} differing kept, {5} not pulled).",
                        copy.Copied, what, copy.Kept, copy.InProject, plan.Differ, plan.NotPulled));
                    Done(message);
                    outcome = Result<string>.Ok(message);
                }
            }
            catch (Exception error)
            {
                _logger.LogError(string.Format(
                    "[DVC] Copying what the working copy of {0} hasn't from the checkout failed: {1}", what, error));
                outcome = Fail("Copying failed: " + error.Message);
            }

            // The refresh and reload are skipped when nothing was copied or the prefab editor has
            // unsaved changes. Restore is refused outright in that case, but Copy Missing goes
            // ahead and only skips this step.
            if (copied > 0 && !_prefabEditStore.IsDirty)
            {
                if (DvcFolders.IsInWorkingCopy(_itemReviewStore.ShownClone?.PrefabPath, _libraryStore.WorkingRoot, dvcFolder))
                {
                    await _selectAssetUseCase.RefreshAsync();
                }

                if (DvcFolders.IsInWorkingCopy(_prefabEditStore.PrefabPath, _libraryStore.WorkingRoot, dvcFolder))
                {
                    _loadPrefabEditUseCase.Reload();
                }
            }

            // Runs after success, a stop and an exception alike, so the comparison always reflects
            // what did get copied.
            await _scanUseCase.ExecuteAsync();
            await _compareUseCase.ExecuteAsync(dvcFolder);
            return outcome;
        }

        // Copies each file with its folders' .meta files and its own .meta, never over an existing file:
        // a file that is there by then is kept and counted.
        private CopyIn CopyMissing(string fromRoot, string toRoot, IReadOnlyList<string> files)
        {
            CopyIn result = new CopyIn();
            // Shared across all files, so a folder .meta two files have in common is tried only
            // for the first.
            HashSet<string> folderMetas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                foreach (string folderMeta in DvcFolderComparer.FolderMetasOf(file))
                {
                    string source = SourceAssets.Join(fromRoot, folderMeta);
                    // The .meta is marked before its stamp is checked, so one the source lacks
                    // isn't looked up again. A null stamp is taken to mean the source has no such
                    // file.
                    if (folderMetas.Add(folderMeta) && _sourceFiles.StampOf(source) != null)
                    {
                        // A false value, meaning nothing was written, is not counted for folder
                        // .meta files.
                        Result<bool> metaCopy = _sourceFiles.Copy(source, SourceAssets.Join(toRoot, folderMeta));
                        if (!metaCopy.IsSuccess)
                        {
                            result.Error = folderMeta + ": " + metaCopy.Error;
                            return result;
                        }
                    }
                }

                // An error returns at once with the counts so far, and the caller reports "stopped
                // after" that many files.
                Result<bool> copy = _sourceFiles.Copy(SourceAssets.Join(fromRoot, file), SourceAssets.Join(toRoot, file));
                if (!copy.IsSuccess)
                {
                    result.Error = file + ": " + copy.Error;
                    return result;
                }

                // A kept file keeps the .meta it has; its .meta from DVC is copied only when the
                // file itself was copied.
                if (!copy.Value)
                {
                    result.Kept++;
                }
                else
                {
                    result.Copied++;
                    string meta = SourceAssets.Join(fromRoot, file + ".meta");
                    if (_sourceFiles.StampOf(meta) != null)
                    {
                        Result<bool> fileMetaCopy = _sourceFiles.Copy(meta, SourceAssets.Join(toRoot, file + ".meta"));
                        if (!fileMetaCopy.IsSuccess)
                        {
                            result.Error = file + ".meta: " + fileMetaCopy.Error;
                            return result;
                        }
                    }
                }
            }

            return result;
        }

        private static string CopyMissingMessage(string what, DvcCopyInPlan plan, CopyIn copy)
        {
            // Example: 3 copied, one differing and 2 code files give "Copied 3 files from DVC into
            // the working copy of Props. 1 file differing from DVC's: …; 2 scripts and plug-ins
            // left out."
            string message = "Copied " + Files(copy.Copied) + " from DVC into the working copy of " + what;
            List<string> notes = new List<string>();
            if (plan.Differ > 0)
            {
                notes.Add(Files(plan.Differ) + " differing from DVC's: the working copy's kept (Restore takes DVC's, one at a time)");
            }

            if (copy.InProject > 0)
            {
                notes.Add(Files(copy.InProject) + " left out: the project has " + (copy.InProject == 1 ? "it" : "them")
                    + " already (the same GUID), renamed or moved maybe");
            }

            if (copy.Kept > 0)
            {
                notes.Add(Files(copy.Kept) + " there by then, kept");
            }

            if (plan.NotPulled > 0)
            {
                notes.Add(Files(plan.NotPulled) + " not pulled here (Pull from DVC first)");
            }

            if (plan.Code > 0)
            {
                notes.Add((plan.Code == 1 ? "1 script or plug-in" : string.Format("{0} scripts and plug-ins", plan.Code))
                    + " left out");
            }

            // With no notes, the message ends after the count.
            if (notes.Count <= 0)
            {
                return message + ".";
            }

            return message + ". " + string.Join("; ", notes) + ".";
        }

        private static string Files(int count)
        {
            // Zero also takes the plural, as "0 files".
            return count == 1 ? "1 file" : string.Format("{0} files", count);
        }

        private static bool IsMeta(string path)
        {
            // The comparison ignores case, so ".META" counts as well.
            return string.Equals(SourceAssets.ExtensionOf(path), ".meta", StringComparison.OrdinalIgnoreCase);
        }

        // Copies the .meta files of the path's folders that the source has, without overwriting, then the
        // file and its .meta (when the source has one) over the target's. Returns how many were copied.
        private async Task<Result<int>> CopyAsync(string fromRoot, string toRoot, string path)
        {
            // The busy state begins here, before the worker thread starts; SaveAsync and
            // RestoreAsync end it through Done or Fail.
            _libraryStore.Begin(AssetOperation.CopyingDvcFile);
            _store.BeginAction();
            return await Task.Run(() =>
            {
                int copied = 0;
                foreach (string folderMeta in DvcFolderComparer.FolderMetasOf(path))
                {
                    string source = SourceAssets.Join(fromRoot, folderMeta);
                    if (_sourceFiles.StampOf(source) == null)
                    {
                        continue;
                    }

                    // Folder .meta files aren't overwritten, and one counts only when it was
                    // actually added.
                    Result<bool> added = _sourceFiles.Copy(source, SourceAssets.Join(toRoot, folderMeta));
                    if (!added.IsSuccess)
                    {
                        return Result<int>.Fail(added.Error);
                    }

                    if (added.Value)
                    {
                        copied++;
                    }
                }

                // Example: one folder .meta added, plus the file and its .meta, returns 3.
                foreach (string relative in new[] { path, path + ".meta" })
                {
                    string source = SourceAssets.Join(fromRoot, relative);
                    // Only the .meta is skipped when the source lacks it; a missing source file
                    // comes back as the failure from Replace.
                    if (relative != path && _sourceFiles.StampOf(source) == null)
                    {
                        continue;
                    }

                    // Replace overwrites the target, and each successful call counts whatever its
                    // value.
                    Result<bool> copy = _sourceFiles.Replace(source, SourceAssets.Join(toRoot, relative));
                    if (!copy.IsSuccess)
                    {
                        return Result<int>.Fail(copy.Error);
                    }

                    copied++;
                }

                return Result<int>.Ok(copied);
            });
        }

        private void Done(string message)
        {
            _libraryStore.Finished(message);
            _store.Done(message);
        }

        private Result<string> Fail(string error)
        {
            // The failure is logged as a warning and ends the busy state in both stores.
            _logger.LogWarning("[DVC] " + error);
            _libraryStore.Failed(error);
            _store.Failed(error);
            return Result<string>.Fail(error);
        }

        // The refusals the two directions share, with the comparison and the file they looked at.
        private string Refusal(string path, out DvcFolderComparison comparison, out DvcFileComparison file)
        {
            // The out values are set before any check, so callers get them even when a refusal is
            // returned; file is null when there is no comparison.
            comparison = _store.Comparison;
            file = comparison?.Find(path);
            if (!_sessionStore.IsAdmin)
            {
                return Localizable.Text("DVC is for admins only.");
            }

            if (_libraryStore.IsBusy)
            {
                return Localizable.Text("Something else is under way.");
            }

            if (comparison == null || _store.IsComparing)
            {
                return Localizable.Text("It's being compared.");
            }

            if (file == null)
            {
                return Localizable.Text("Choose a file in either tree.");
            }

            if (SourceAssets.IsCode(file.Path))
            {
                return Localizable.Text("Scripts and plug-ins aren't copied between DVC and the working folder: they'd clash with the project's.");
            }

            // A file that is the same in both is refused; differing files and files on only one
            // side get past this check.
            if (file.State == DvcFileState.Same)
            {
                return Localizable.Text("It's the same in both.");
            }

            if (_libraryStore.AssetsRoot == null || _libraryStore.WorkingRoot == null)
            {
                return Localizable.Text("It needs both the checkout and the working folder.");
            }

            // Unsaved prefab edits block the copy only when that prefab lies in the compared
            // folder's working copy.
            if (_prefabEditStore.IsDirty && DvcFolders.IsInWorkingCopy(
                _prefabEditStore.PrefabPath, _libraryStore.WorkingRoot, comparison.Folder))
            {
                return Localizable.Text("The Working Copy has changes not saved: save or revert them first.");
            }

            return null;
        }

        /// <summary>
        /// The counts of one CopyMissing run; a non-null Error means the run stopped early at the
        /// file it names.
        /// </summary>
        private sealed class CopyIn
        {
            public int Copied { get; set; }

            public int Kept { get; set; }

            public int InProject { get; set; }

            public string Error { get; set; }
        }
    }
}
