/*
 * Copies a folder chosen by an admin into the working folder and then rescans the library. The
 * store is marked as importing before the picker opens. It then ends as finished, with no message
 * on a cancel, or as failed through Fail. The chosen folder is refused if it overlaps the working
 * folder. The copy lands at DestinationFolder plus the chosen folder's name. Planning and copying
 * run on the thread pool, and the new folder is selected once the rescan finds it.
 */
using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Copies a folder from elsewhere into the working folder.
    /// </summary>
    public sealed class ImportAssetFolderUseCase
    {
        private readonly IFileBrowser _fileBrowser;
        private readonly ISourceFiles _sourceFiles;
        private readonly ILocalFolders _localFolders;
        private readonly AssetLibraryStore _store;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public ImportAssetFolderUseCase(
            IFileBrowser fileBrowser,
            ISourceFiles sourceFiles,
            ILocalFolders localFolders,
            AssetLibraryStore store,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _fileBrowser = fileBrowser;
            _sourceFiles = sourceFiles;
            _localFolders = localFolders;
            _store = store;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Import needs an admin, an idle store and a known working folder.
        /// </summary>
        public bool CanImport => _sessionStore.IsAdmin && !_store.IsBusy && _store.WorkingRoot != null;

        /// <summary>
        /// Where a new folder would land: the selected folder, or the folder of the
        /// selected entry, walked up to the first folder that is not inside a restored folder.
        /// Returns "" for the top level.
        /// </summary>
        public string DestinationFolder()
        {
            var folder = _store.SelectedFolder != null ? _store.SelectedFolder.Path
                : _store.SelectedEntry?.Folder;
            if (folder == null) return string.Empty;
            // Each step tests one folder up the tree. A path whose DvcFolderOf is null ends the
            // walk and is returned.
            for (var path = folder; path.Length > 0; path = AssetPaths.ParentOf(path))
            {
                if (_store.Index.DvcFolderOf(path) == null) return path;
            }
            return string.Empty;
        }

        public async Task<Result<WorkspaceCopy>> ExecuteAsync(string title)
        {
            // Fails before the store is touched, so no Finished or Failed call is needed here.
            if (!CanImport) return Result<WorkspaceCopy>.Fail(Localizable.Text("The working folder isn't there."));

            _store.Begin(AssetOperation.Importing);
            // The folder picker can throw; that is treated as a cancel.
            string? chosen;
            try { chosen = await _fileBrowser.OpenFolderAsync(title, null); }
            catch (Exception exception)
            {
                _logger.LogWarning("[AssetLibrary] The folder picker failed: " + exception.Message);
                chosen = null;
            }
            // A blank result or a folder that no longer exists ends the operation quietly with a
            // null message instead of a failure.
            if (string.IsNullOrWhiteSpace(chosen) || !_localFolders.Exists(chosen))
            {
                _store.Finished(null);
                return Result<WorkspaceCopy>.Fail(Localizable.Text("No folder was chosen."));
            }

            var root = _store.WorkingRoot!;
            // Checks both directions: a non-null relative path means one folder lies inside the
            // other or they are the same, and copying either way would nest the working folder in
            // itself.
            if (SourceAssets.RelativeFolder(chosen, root) != null || SourceAssets.RelativeFolder(root, chosen) != null)
                return Fail(Localizable.Text("That folder is the working folder, or in it, or holds it."));

            // place is relative to the working folder and is reused for the message and the
            // selection; destination is its full path.
            var place = AssetPaths.Join(DestinationFolder(), SourceAssets.NameOf(chosen));
            var destination = SourceAssets.Join(root, place);

            try
            {
                // Planning returns the files to copy along with notes and skipped entries, which
                // are passed on unchanged to Copy.
                var (files, notes, skipped) = await Task.Run(() => WorkspaceCopier.PlanFolder(_sourceFiles, chosen));
                if (files.Count == 0) return Fail(Localizable.Text("That folder has no files to import."));

                string? error = null;
                // Works out which planned files already exist in the project at the destination,
                // which the log reports as already in the project.
                var inProject = WorkspaceCopier.InProject(_sourceFiles, _localFolders, destination, files);
                var copy = await Task.Run(() => WorkspaceCopier.Copy(_sourceFiles, chosen, destination, files, notes, skipped, inProject, out error));
                // Runs whether or not Copy reported an error, so files that were already written
                // are still registered.
                _sourceFiles.ImportCopies(destination);	

                if (error != null)
                {
                    // Rescans before reporting the error, so the index matches whatever part of
                    // the copy reached the disk.
                    await _scanAssetLibraryUseCase.ExecuteAsync();
                    return Fail(error);
                }

                _logger.Log($"[AssetLibrary] Imported {chosen} to {destination}: {copy.Copied} files copied, {copy.Kept} kept, {copy.InProject} already in the project.");
                _store.Finished(string.Format("Imported {0} files into {1}.", copy.Copied, place));
                await _scanAssetLibraryUseCase.ExecuteAsync();
                // The "f:" prefix selects a folder; selection is skipped if the rescan did not
                // index the new place.
                if (_store.Index.FindFolder(place) != null) _store.Selected("f:" + place);
                return Result<WorkspaceCopy>.Ok(copy);
            }
            catch (Exception exception)
            {
                _logger.LogError($"[AssetLibrary] Importing {chosen} failed: {exception}");
                // The log keeps the whole exception, while the user sees only its message.
                return Fail("Importing failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Records the failure on the store so the importing state ends, then returns the same text
        /// as a failed result.
        /// </summary>
        private Result<WorkspaceCopy> Fail(string error)
        {
            _store.Failed(error);
            return Result<WorkspaceCopy>.Fail(error);
        }
    }
}
