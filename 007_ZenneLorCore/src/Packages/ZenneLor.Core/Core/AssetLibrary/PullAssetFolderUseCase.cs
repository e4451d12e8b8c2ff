/*
 * Fetches the files of one DVC-tracked asset folder into the repository by running the DVC client
 * on that folder's pointer file. ExecuteAsync pulls the folder picked from the current selection,
 * and PullFolderAsync pulls a folder named by the caller. Both check admin rights and their
 * CanPull gate before handing off to PullAsync. PullAsync loads DVC and marks both stores busy. It
 * then runs the client under a cancellation source that Stop can trigger. Afterwards it records
 * failure or success in both stores and rescans the library on success.
 */
using System.Threading;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Brings one DVC folder back down into a working repository, so its files
    /// can be reviewed, corrected, rebuilt, and added back into DVC.
    /// The folder's pointer travels in git. Its files don't: they live in the
    /// DVC cache, and this is what fetches them.
    /// </summary>
    public sealed class PullAssetFolderUseCase
    {
        private readonly IDvcClient _dvcClient;
        private readonly AssetLibraryStore _store;
        private readonly DvcStore _dvcStore;
        private readonly LoadDvcUseCase _loadDvcUseCase;
        private readonly ScanAssetLibraryUseCase _scanAssetLibraryUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;
        /// <summary>
        /// Only set while a client call runs, so Stop can reach it. Null before the first pull and
        /// after each one ends.
        /// </summary>
        private CancellationTokenSource _cancellation;

        public PullAssetFolderUseCase(
            IDvcClient dvcClient,
            AssetLibraryStore store,
            DvcStore dvcStore,
            LoadDvcUseCase loadDvcUseCase,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _dvcClient = dvcClient;
            _store = store;
            _dvcStore = dvcStore;
            _loadDvcUseCase = loadDvcUseCase;
            _scanAssetLibraryUseCase = scanAssetLibraryUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>The folder a pull would fill: chosen outright or through the asset under it, and not pulled yet.</summary>
        public AssetFolder Target()
        {
            var chosen = _store.SelectedFolder;
            var asset = _store.SelectedEntry;

            // The selected folder wins only when it carries a pointer. Otherwise the folder named
            // by the selected asset's DvcFolder is looked up in the index.
            var folder = chosen != null && chosen.Pointer != null
                ? chosen
                : _store.Index.FindFolder(asset?.DvcFolder);

            // A folder with no pointer, or one already pulled, yields null, which also makes
            // CanPull false.
            if (folder == null || folder.Pointer == null || folder.IsPulled)
            {
                return null;
            }

            return folder;
        }

        /// <summary>
        /// DvcRoot is null when the repository is the assets root itself, so pulling is off in that
        /// setup.
        /// </summary>
        public bool CanPull => _sessionStore.IsAdmin
            && !_store.IsBusy
            && !_dvcStore.IsPulling
            && DvcRoot() != null
            && Target() != null;

        /// <summary>Whether one named folder can be pulled: tracked by a pointer.</summary>
        public bool CanPullFolder(string folder)
        {
            // Unlike Target, this does not test IsPulled, so an already pulled folder passes this
            // gate.
            return _sessionStore.IsAdmin
                && !_store.IsBusy
                && !_dvcStore.IsPulling
                && DvcRoot() != null
                && _store.Index.FindFolder(folder)?.Pointer != null;
        }

        public async Task<Result<bool>> ExecuteAsync()
        {
            // Admin is checked before CanPull so a non-admin gets this message rather than the
            // generic one.
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localizable.Text("Pulling from DVC is for admins only."));
            }

            if (!CanPull)
            {
                return Result<bool>.Fail(Localizable.Text("Choose a DVC folder that isn't pulled."));
            }

            return await PullAsync(Target());
        }

        /// <summary>Fetches one named folder, chosen in the folder browser.</summary>
        public async Task<Result<bool>> PullFolderAsync(string folder)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<bool>.Fail(Localizable.Text("Pulling from DVC is for admins only."));
            }

            if (!CanPullFolder(folder))
            {
                return Result<bool>.Fail(Localizable.Text("Choose a folder DVC tracks."));
            }

            return await PullAsync(_store.Index.FindFolder(folder));
        }

        private async Task<Result<bool>> PullAsync(AssetFolder target)
        {
            // Program is read only after loading DVC. A null program fails here, before either
            // store is marked as pulling.
            _loadDvcUseCase.Execute();

            string program = _dvcStore.Program;
            if (program == null)
            {
                return Fail(Localizable.Text("DVC wasn't found on this machine: locate it first."));
            }

            string root = DvcRoot();
            // The path handed to DVC is relative to root: "assets" joined with the pointer file
            // name.
            string pointer = AssetPaths.Join("assets", target.Pointer.PointerFile);

            _store.Begin(AssetOperation.Pulling);
            _dvcStore.BeginPulling(pointer);
            _logger.Log($"[DVC] Pulling {pointer} in {root}");

            _cancellation = new CancellationTokenSource();
            // The local copy lets finally and the cancellation check below use this pull's source
            // after the field is cleared.
            var cancellation = _cancellation;
            Result<bool> pulled;
            try
            {
                pulled = await _dvcClient.PullAsync(program, root, new[] { pointer },
                    _dvcStore.OutputLine, cancellation.Token);
            }
            catch (System.Exception exception)
            {
                // Any exception from the client is turned into a failed result, so the stores
                // still get their failure calls below.
                _logger.LogError($"[DVC] Pulling {pointer} failed: {exception}");
                pulled = Result<bool>.Fail($"The pull failed: {exception.Message}");
            }
            finally
            {
                // With the field cleared, a Stop after the call finishes has nothing to cancel.
                _cancellation = null;
                cancellation.Dispose();
            }

            // A requested stop replaces whatever the client returned, even a success.
            if (cancellation.IsCancellationRequested)
            {
                pulled = Result<bool>.Fail(Localizable.Text("The pull was stopped."));
            }

            // Failure is reported to the DVC store here and to the asset store through Fail.
            if (!pulled.IsSuccess)
            {
                _logger.LogWarning($"[DVC] Couldn't pull {pointer}: {pulled.Error}");
                _dvcStore.PullFailed(pulled.Error);
                return Fail(pulled.Error);
            }

            _logger.Log($"[DVC] Pulled {pointer}.");
            _dvcStore.PullDone();
            _store.Finished(Localizable.Text("Pulled from DVC."));
            // The rescan runs after the store is marked finished so the index reflects the pulled
            // files. Its result is not checked.
            await _scanAssetLibraryUseCase.ExecuteAsync();
            return Result<bool>.Ok(true);
        }

        /// <summary>Cancels an open pull.</summary>
        public void Stop()
        {
            _cancellation?.Cancel();
        }

        /// <summary>The repository's own root, or nothing when it's the working tree itself.</summary>
        private string DvcRoot()
        {
            // Null from here makes CanPull and CanPullFolder false and blocks both entry points.
            string repository = _store.Repository;
            if (repository == null || _store.AssetsRoot == null
                || SourceAssets.IsSameFolder(repository, _store.AssetsRoot))
            {
                return null;
            }

            return repository;
        }

        /// <summary>
        /// Records the error in the asset store and returns the same message as a failed result.
        /// </summary>
        private Result<bool> Fail(string error)
        {
            _store.Failed(error);
            return Result<bool>.Fail(error);
        }
    }
}
