using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Settings;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// Reads the asset library: the checkout's asset folders and their DVC pointers, and the working folder; then links the assets to the review items. Only for admins.
    /// The MD5s computed while reading are cached against each file's stamp, so a later scan only rehashes files that changed since.
    public sealed class ScanAssetLibraryUseCase
    {
        private readonly ISourceFiles _sourceFiles;
        private readonly IFileHashCache _hashCache;
        private readonly ILocalFolders _localFolders;
        private readonly IAssetFolderPreferences _preferences;
        private readonly AssetLibraryStore _store;
        private readonly WorkingFolderStore _workingFolderStore;
        private readonly LoadWorkingFolderUseCase _loadWorkingFolderUseCase;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly SessionStore _sessionStore;
        private readonly IClock _clock;
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, (string stamp, string md5)> _hashes = new ConcurrentDictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _manifests = new ConcurrentDictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly object _hashesLock = new object();
        private volatile bool _hashesRead;
        private volatile bool _hashesChanged;
        private bool _rescan;

        public ScanAssetLibraryUseCase(
            ISourceFiles sourceFiles,
            IFileHashCache hashCache,
            ILocalFolders localFolders,
            IAssetFolderPreferences preferences,
            AssetLibraryStore store,
            WorkingFolderStore workingFolderStore,
            LoadWorkingFolderUseCase loadWorkingFolderUseCase,
            ItemReviewStore itemReviewStore,
            SessionStore sessionStore,
            IClock clock,
            ILogger logger)
        {
            _sourceFiles = sourceFiles;
            _hashCache = hashCache;
            _localFolders = localFolders;
            _preferences = preferences;
            _store = store;
            _workingFolderStore = workingFolderStore;
            _loadWorkingFolderUseCase = loadWorkingFolderUseCase;
            _itemReviewStore = itemReviewStore;
            _sessionStore = sessionStore;
            _clock = clock;
            _logger = logger;
        }

        /// The asset repository found on this computer.
        public string DefaultRepository()
        {
            return _localFolders.FindAssetRepository();
        }

        /// Which folders the library has to read: the saved choice, else the repository found, its assets folder if it has one, and the working folder.
        public void Locate()
        {
            _loadWorkingFolderUseCase.Execute();
            var savedRoot = _preferences.GetModelRoot();
            var repository = savedRoot ?? DefaultRepository();
            var dvcAssets = repository != null ? SourceAssets.InFolder(repository, "assets") : null;
            var assetsRoot = dvcAssets != null && _localFolders.Exists(dvcAssets) ? dvcAssets : repository;
            var workingRoot = _workingFolderStore.Exists ? _workingFolderStore.Path : null;
            _store.Located(repository, assetsRoot, savedRoot == null, workingRoot);
        }

        /// Reads the repository's asset folders and the working folder, and works out each asset's state; `fail` only if the folders can't be read.
        public async Task<Result<int>> ExecuteAsync()
        {
            if (!_sessionStore.IsAdmin) return Result<int>.Fail(Localizable.Text("The asset library is for admins only."));
            if (_store.IsScanning) { _rescan = true; return Result<int>.Ok(_store.Index.Entries.Count); } // A scan arriving mid-way needs what that one was started without (e.g. a catalogue fetched since), so it starts again once that one ends.
            Locate();
            var assetsRoot = _store.AssetsRoot;
            var repository = _store.Repository;
            var workingRoot = _store.WorkingRoot;
            if (assetsRoot != null && !_localFolders.Exists(assetsRoot)) assetsRoot = null;
            if (workingRoot != null && assetsRoot != null && (SourceAssets.RelativeFolder(workingRoot, assetsRoot) != null || SourceAssets.RelativeFolder(assetsRoot, workingRoot) != null))
            { var problem = Localizable.Text("The working folder and the checkout's assets folder are one inside the other: choose folders apart."); _store.ScanFailed(problem); return Result<int>.Fail(problem); }

            _store.BeginScanning();
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // The folders and their MD5s are read off the main thread.
                var (assets, working, divergences) = await Task.Run(() => Read(repository, assetsRoot, workingRoot));
                var index = AssetIndex.Build(assets, working, _itemReviewStore.AllItems, divergences, Waiting());
                _store.Scanned(_clock.UtcNow, assets, working, divergences, index);
                FollowSelection(); // Puts the kept selection back onto what the new index holds.
                _logger.Log($"[AssetLibrary] Read {assetsRoot ?? "no checkout"} ({assets.Files.Count} files, {assets.Pointers.Count} DVC folders) and {workingRoot ?? "no working folder"} ({working.Files.Count} files) in {stopwatch.ElapsedMilliseconds} ms: {index.Entries.Count} assets.");
                if (_hashesChanged) _ = Task.Run(SaveHashes); // Kept for the next run, off the main thread.
            }
            catch (Exception exception)
            {
                _logger.LogError($"[AssetLibrary] Reading the library failed: {exception}");
                _store.ScanFailed("Reading the folders failed: " + exception.Message);
                return Result<int>.Fail(_store.ScanError);
            }

            if (_rescan)
            {
                _rescan = false;
                return await ExecuteAsync();
            }
            return Result<int>.Ok(_store.Index.Entries.Count);
        }

        /// Redoes the linking of what is already read, for a catalogue fetched since the last scan: no folders are read again.
        public void Relink()
        {
            if (!_store.IsLoaded || _store.IsScanning) return;
            _store.Relinked(AssetIndex.Build(_store.CheckoutScan, _store.WorkspaceScan, _itemReviewStore.AllItems, _store.Divergences, Waiting()));
            FollowSelection();
        }

        /// The items the assets are linked to that have no bundle yet, to show while they aren't linked.
        private IReadOnlyDictionary<string, ReviewItem> Waiting()
        {
            var waiting = new Dictionary<string, ReviewItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var link in _store.ItemLinks)
            {
                var item = _itemReviewStore.Find(link.Value);
                if (item != null && !item.HasBundle) waiting[link.Key] = item; // An item with its bundle needs no note of its own.
            }
            return waiting;
        }

        /// The kept selection, when what it pointed at is no longer found: a reference to an item selects the entry now linked to that item.
        private void FollowSelection()
        {
            var key = _store.SelectedKey;
            if (key == null || _store.SelectedEntry != null || _store.SelectedFolder != null) return;
            var reference = key.StartsWith("r:", StringComparison.Ordinal) ? key.Substring("r:".Length) : null;
            var entry = _store.Index.EntryOfItem(reference);
            _store.Selected(entry?.Key); // A reference with nothing linked to it has no assets left: nothing left selected.
        }

        /// Reads the checkout's folders and the working folder, off the main thread, and compares their MD5s.
        private (LibraryScan assets, LibraryScan working, IReadOnlyList<FolderDivergence> divergences) Read(string repository, string assetsRoot, string workingRoot)
        {
            var assets = assetsRoot != null ? LibraryScanner.Scan(_sourceFiles, assetsRoot, true) : LibraryScan.Empty(null);
            var working = workingRoot != null ? LibraryScanner.Scan(_sourceFiles, workingRoot, false) : LibraryScan.Empty(null);
            var dvcRoot = repository != null && assetsRoot != null && !SourceAssets.IsSameFolder(repository, assetsRoot) ? repository : null; // Only a repository apart from its assets folder has DVC manifests to read.
            var divergences = WorkspaceDivergence.Compare(working, assets,
                pointer => dvcRoot == null ? null : Manifest(dvcRoot, pointer),
                path => Md5(SourceAssets.Join(workingRoot, path)),
                path => _localFolders.FileExists(SourceAssets.Join(assetsRoot, path)) ? Md5(SourceAssets.Join(assetsRoot, path)) : null);
            return (assets, working, divergences);
        }

        /// The manifest of a DVC pointer's folder, read from the repository's DVC cache; none when the repository is the assets folder itself.
        public IReadOnlyDictionary<string, string> ManifestOf(DvcPointer pointer)
        {
            var repository = _store.Repository;
            var assetsRoot = _store.AssetsRoot;
            return pointer != null && repository != null && assetsRoot != null && !SourceAssets.IsSameFolder(repository, assetsRoot)
                ? Manifest(repository, pointer) : null;
        }

        /// A file's MD5: this run's reading, else the cache from the last one — a file's stamp decides whether the cached value is still the file's.
        public string Md5Of(string file)
        {
            return Md5(file);
        }

        private IReadOnlyDictionary<string, string> Manifest(string repository, DvcPointer pointer)
        {
            if (_manifests.TryGetValue(pointer.Md5, out var cached)) return cached;
            var read = DvcFiles.ParseManifest(_sourceFiles.ReadText(DvcFiles.ManifestPath(repository, pointer.Md5)));
            if (read != null) _manifests[pointer.Md5] = read;
            return read;
        }

        private string Md5(string file)
        {
            var stamp = _sourceFiles.StampOf(file);
            if (stamp == null) return null;
            ReadHashes();
            if (_hashes.TryGetValue(file, out var cached) && cached.stamp == stamp) return cached.md5;
            var computed = _sourceFiles.Md5Of(file);
            if (computed != null) { _hashes[file] = (stamp, computed); _hashesChanged = true; }
            return computed;
        }

        /// Loads the MD5 cache from the last run once; entries missing a path, stamp or hash are skipped.
        private void ReadHashes()
        {
            if (_hashesRead) return;
            lock (_hashesLock)
            {
                if (_hashesRead) return;
                try
                {
                    foreach (var cached in _hashCache.Load())
                        if (!string.IsNullOrEmpty(cached?.path) && !string.IsNullOrEmpty(cached.stamp) && !string.IsNullOrEmpty(cached.md5))
                            _hashes.TryAdd(cached.path, (cached.stamp, cached.md5));
                }
                catch (Exception exception) { _logger.LogWarning("[AssetLibrary] The MD5s kept from the last run couldn't be read: " + exception.Message); }
                _hashesRead = true;
            }
        }

        private void SaveHashes()
        {
            lock (_hashesLock)
            {
                if (!_hashesChanged) return;
                _hashesChanged = false;
                try
                {
                    var cached = new List<FileHashDto>();
                    foreach (var entry in _hashes)
                        if (_sourceFiles.StampOf(entry.Key) == entry.Value.stamp) // A file changed again while this run read: its next scan hashes it.
                            cached.Add(new FileHashDto { path = entry.Key, stamp = entry.Value.stamp, md5 = entry.Value.md5 });
                    _hashCache.Save(cached);
                }
                catch (Exception exception) { _logger.LogWarning("[AssetLibrary] The MD5s weren't kept for the next run: " + exception.Message); }
            }
        }
    }
}
