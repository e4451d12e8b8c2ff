/*
 * Lets an admin switch a workspace prefab on or off the project's bundle build queue. CanQueue is
 * the gate, and IsQueued reads the store's queued bundles by bundle name. Toggle joins the working
 * folder and entry path, then calls Queue or Unqueue on the build service. It reports failure or
 * success to the asset library store, logs, and reloads the bundle list.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>Puts a prefab inside the working folder in front of the project's bundle build (admin action).</summary>
    public sealed class QueueBundleBuildUseCase
    {
        private readonly IBundleBuilds _builds;
        private readonly AssetLibraryStore _store;
        private readonly WorkingFolderStore _workingFolderStore;
        private readonly LoadBundlesUseCase _loadBundlesUseCase;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public QueueBundleBuildUseCase(IBundleBuilds builds, AssetLibraryStore store,
            WorkingFolderStore workingFolderStore, LoadBundlesUseCase loadBundlesUseCase, SessionStore sessionStore, ILogger logger)
        {
            _builds = builds;
            _store = store;
            _workingFolderStore = workingFolderStore;
            _loadBundlesUseCase = loadBundlesUseCase;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public bool CanQueue(AssetEntry entry) =>
            _sessionStore.IsAdmin && entry != null && entry.Kind == AssetKind.Prefab
            && entry.InWorkspace && entry.BundleName != null
            && _workingFolderStore.Path != null && !_store.IsBusy;

        /// <summary>
        /// Lookup is by bundle name, so any entry sharing a queued bundle name also reads as
        /// queued.
        /// </summary>
        public bool IsQueued(AssetEntry entry) => entry?.BundleName != null && _store.QueuedBundles.ContainsKey(entry.BundleName);

        /// <summary>
        /// Adds the prefab to the build queue, or takes it off if it is already queued, then reloads the bundle list.
        /// </summary>
        public Result<bool> Toggle(AssetEntry entry)
        {
            // The gate also rejects a null entry and an unset working folder, which the path join
            // below depends on.
            if (!CanQueue(entry)) return Result<bool>.Fail(Localizable.Text("Choose a working folder prefab with an AssetBundle name."));

            // Trailing separators are trimmed so the join yields one slash: "C:/Work/" plus
            // "Prefabs/A.prefab" gives "C:/Work/Prefabs/A.prefab".
            string assetPath = _workingFolderStore.Path.TrimEnd('/', '\\') + "/" + entry.Path;
            bool wasQueued = IsQueued(entry);

            // The queued state read just before decides the direction; the item id passed may be
            // null.
            Result<bool> saved = wasQueued ? _builds.Unqueue(assetPath) : _builds.Queue(assetPath, entry.BundleName, entry.Item?.Id);
            if (!saved.IsSuccess)
            {
                _store.Failed(saved.Error);
                return saved;
            }

            _logger.Log("[Bundles] " + (wasQueued ? "Took off the build queue" : "Queued for a build")
                        + ": " + entry.Path + " (" + entry.BundleName + ").");
            _store.Finished(wasQueued
                ? Localizable.Text("Taken off the build queue.")
                : Localizable.Text("Queued: leave play mode and the Build Asset Bundles window builds it for Mac and Windows."));
            // Reached only after a successful save, since failures return above.
            _loadBundlesUseCase.Execute();
            return saved;
        }
    }
}
