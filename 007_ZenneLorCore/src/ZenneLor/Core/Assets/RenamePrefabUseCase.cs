/*
 * Renames the prefab being edited in the working folder and carries along the things that refer to
 * its path. Refusal requires an admin, a loaded saved prefab, no unsaved edits, and nothing busy
 * in the edit store, the library or the review. It then checks the name and whether the library
 * index already has a prefab of that name in the same folder. ExecuteAsync renames through
 * IPrefabEditor and moves any queued bundle build to the new path. It then re-reads the prefab,
 * points the shown copy at the new path, rescans the library, and reselects the library entry if
 * it was selected before. Library keys for prefabs are "p:" followed by the entry's joined folder
 * and file name.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    public sealed class RenamePrefabUseCase
    {
        readonly IPrefabEditor _prefabEditor;
        readonly IBundleBuilds _bundleBuilds;
        readonly PrefabEditStore _store;
        readonly ItemReviewStore _itemReviewStore;
        readonly AssetLibraryStore _libraryStore;
        readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        readonly LoadBundlesUseCase _loadBundlesUseCase;
        readonly SessionStore _sessionStore;
        readonly ILogger _logger;

        public RenamePrefabUseCase(IPrefabEditor prefabEditor, IBundleBuilds bundleBuilds, PrefabEditStore store,
            ItemReviewStore itemReviewStore, AssetLibraryStore libraryStore,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase, LoadBundlesUseCase loadBundlesUseCase,
            SessionStore sessionStore, ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _bundleBuilds = bundleBuilds;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _libraryStore = libraryStore;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _loadBundlesUseCase = loadBundlesUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// Example: "Assets/Work\Hats\Cap.prefab" gives "Cap". Null when no prefab path is set.
        /// </summary>
        public string Name => NameOf(_store.PrefabPath);

        /// <summary>
        /// Matches Refusal's gates except the name checks and the null PrefabPath check.
        /// </summary>
        public bool CanRename => _sessionStore.IsAdmin && _store.Saved != null && !_store.IsDirty && !Busy();

        // Why the prefab can't be given this name, or null when it can.
        public string Refusal(string name)
        {
            if (!_sessionStore.IsAdmin)
                return Localizable.Text("Editing prefabs is for admins only.");
            if (_store.Saved == null || _store.PrefabPath == null)
                return Localizable.Text("Show a prefab from the working folder to rename it.");
            if (_store.IsDirty)
                return Localizable.Text("Save first: renaming changes the prefab's file.");
            if (Busy())
                return Localizable.Text("Another change is under way.");

            name = name?.Trim();
            if (string.IsNullOrEmpty(name))
                return Localizable.Text("Give it a name.");
            if (name.IndexOfAny(Unsafe) >= 0 || name.StartsWith(".", StringComparison.Ordinal))
                return Localizable.Text("A name can't have / \\ : * ? \" < > | in it or start with a dot.");

            // When the prefab has no library entry, no clash check is possible and the name is
            // accepted. A change of case to its own name is never counted as taken.
            var entry = EntryOf(_store.PrefabPath);
            var taken = entry != null
                && !string.Equals(name, Name, StringComparison.OrdinalIgnoreCase)
                && _libraryStore.Index.FindEntry("p:" + AssetPaths.Join(entry.Folder, name + ".prefab")) != null;
            return taken ? Localizable.Text("There's a prefab of that name beside it already.") : null;
        }

        public async Task<Result<string>> ExecuteAsync(string name)
        {
            var refusal = Refusal(name);
            if (refusal != null)
            {
                // The failure is recorded only when an admin has a saved prefab to attach it to.
                if (_sessionStore.IsAdmin && _store.Saved != null) _store.EditFailed(refusal);
                return Result<string>.Fail(refusal);
            }

            var oldPath = _store.PrefabPath;
            var oldName = Name;
            name = name.Trim();
            // The comparison is ordinal and case-sensitive, so a change of case alone goes through
            // the rename.
            if (name == oldName) return Result<string>.Ok(oldPath);

            // Entry and selection are captured before the rename and rescan, because afterwards
            // the index no longer lists the old path.
            var entry = EntryOf(oldPath);
            var wasChosen = entry != null && _libraryStore.SelectedKey == entry.Key;

            var result = _prefabEditor.RenamePrefab(oldPath, name);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"[PrefabEdit] Renaming {oldPath} to '{name}' failed: {result.Error}");
                _store.EditFailed(result.Error);
                return result;
            }
            var newPath = result.Value;
            _logger.Log($"[PrefabEdit] Renamed {oldPath} to {newPath}.");

            // A bundle request waiting on the old path follows the prefab to its new one.
            QueueAgain(oldPath, newPath);

            var read = _prefabEditor.Read(newPath);
            // Renamed runs twice on success: once before the shown copy is moved, and again after
            // it with the message, so the message is the store's last update.
            if (read.IsSuccess) _store.Renamed(read.Value, null);

            // The shown copy follows the prefab to its new path.
            if (SamePath(_itemReviewStore.ShownClone?.PrefabPath, oldPath))
                _itemReviewStore.ClonePathChanged(newPath);

            if (read.IsSuccess)
                _store.Renamed(read.Value, $"Renamed {oldName} to {name}: its registry item and bundle name stay.");
            else
                _store.LoadFailed(newPath, read.Error);

            // The rescan must finish before reselecting, since the new key exists only in the
            // rescanned index.
            await _scanAssetLibraryUseCase.ExecuteAsync();

            if (wasChosen)
            {
                var chosen = "p:" + AssetPaths.Join(entry.Folder, name + ".prefab");
                // If the new entry can't be found, the selection is left as it is.
                if (_libraryStore.Index.FindEntry(chosen) != null) _libraryStore.Selected(chosen);
            }
            return result;
        }

        // Moves a queued bundle build from the old path to the new one, keeping its bundle name and item.
        void QueueAgain(string oldPath, string newPath)
        {
            // If the queue can't be read, or nothing waits on the old path, nothing is moved. Only
            // the first matching request is moved.
            var queued = _bundleBuilds.ReadQueue();
            var request = queued.IsSuccess
                ? queued.Value.FirstOrDefault(each => SamePath(each.PrefabPath, oldPath))
                : null;
            if (request == null) return;

            // The old request is removed before the new one is added. If re-queuing fails, the
            // request is gone and the failure is only logged. Bundles are reloaded either way.
            _bundleBuilds.Unqueue(request.PrefabPath);
            var again = _bundleBuilds.Queue(newPath, request.BundleName, request.ItemId);
            if (!again.IsSuccess)
                _logger.LogWarning($"[PrefabEdit] {newPath} was queued for a bundle build as {oldPath}; queuing it again failed: {again.Error}");
            _loadBundlesUseCase.Execute();
        }

        AssetEntry EntryOf(string prefabPath)
        {
            // Example: "C:\Proj\Assets\Work\Hats\Cap.prefab" matches a workspace prefab entry
            // whose Path is "Hats/Cap.prefab", because the normalized path ends with
            // "/Hats/Cap.prefab". The first match wins.
            if (string.IsNullOrEmpty(prefabPath) || _libraryStore.Index == null) return null;
            var normal = prefabPath.Replace('\\', '/');
            return _libraryStore.Index.Entries.FirstOrDefault(each =>
                each.Kind == AssetKind.Prefab && each.InWorkspace
                && normal.EndsWith("/" + each.Path, StringComparison.OrdinalIgnoreCase));
        }

        bool Busy()
        {
            // Wider than the material rename's check: library work and the review showing or
            // cloning also block a prefab rename.
            return _store.IsSaving || _store.IsTinting || _store.RunningTool.HasValue
                || _libraryStore.IsBusy || _itemReviewStore.IsShowing || _itemReviewStore.IsCloning;
        }

        static bool SamePath(string first, string second)
        {
            // Slashes are normalized and case is ignored. A null on either side never matches,
            // even null against null.
            return first != null && second != null
                && string.Equals(first.Replace('\\', '/'), second.Replace('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
        }

        static string NameOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var normal = path.Replace('\\', '/');
            var file = normal.Substring(normal.LastIndexOf('/') + 1);
            var dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        static readonly char[] Unsafe = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
    }
}
