/*
 * Edits one GameObject of the prefab being edited: it describes the object's mesh, lists mesh
 * choices, swaps the mesh or deletes the object. Most of the work goes to a PrefabChanges built in
 * the constructor from the injected services. Only Describe calls IPrefabChecker directly. Each
 * change passes RunAsync a checker call on the prefab and a function giving a node path: the same
 * node for a mesh change, and its parent for a removal.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.AssetLibrary;
using VelvoVo.ZenneLor.Core.ItemReview;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Changes the mesh a prefab's GameObject renders, or removes the object.
    /// </summary>
    public sealed class ChangePrefabMeshUseCase
    {
        private readonly IPrefabChecker _checker;
        private readonly PrefabEditStore _prefabEditStore;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;
        private readonly PrefabChanges _changes;

        public ChangePrefabMeshUseCase(IPrefabChecker checker,
            PrefabWarningsStore store,
            PrefabEditStore prefabEditStore,
            ItemReviewStore itemReviewStore,
            SelectAssetUseCase selectAssetUseCase,
            LoadPrefabEditUseCase loadPrefabEditUseCase,
            CheckPrefabUseCase checkUseCase,
            ScanAssetLibraryUseCase scanAssetLibraryUseCase,
            SessionStore sessionStore,
            ILogger logger)
        {
            _checker = checker;
            _prefabEditStore = prefabEditStore;
            _sessionStore = sessionStore;
            _logger = logger;
            // Most injected services are not kept here; they go only into the PrefabChanges that
            // handles refusal, mesh listing and running changes.
            _changes = new PrefabChanges(checker, store, prefabEditStore, itemReviewStore, selectAssetUseCase, loadPrefabEditUseCase, checkUseCase, scanAssetLibraryUseCase, sessionStore, logger);
        }

        public string Refusal()
        {
            return _changes.Refusal();
        }

        /// <summary>
        /// Recomputed on every read, because Refusal is called each time.
        /// </summary>
        public bool CanChange => Refusal() == null;

        /// <summary>What the picked GameObject renders, for the description.</summary>
        public Result<PrefabNodeMeshDto> Describe(string nodePath)
        {
            if (!_sessionStore.IsAdmin)
            {
                return Result<PrefabNodeMeshDto>.Fail(Localizable.Text("Editing prefabs is for admins only."));
            }

            // The path comes from the saved prefab edit; with nothing saved it is null and the
            // call is refused.
            string prefabPath = _prefabEditStore.Saved?.PrefabPath;
            if (prefabPath == null || nodePath == null)
            {
                return Result<PrefabNodeMeshDto>.Fail(Localizable.Text("Choose a GameObject in the tree."));
            }

            // Exceptions from the checker are logged in full and turned into a failed result that
            // carries only the message.
            try
            {
                return _checker.DescribeNode(prefabPath, nodePath);
            }
            catch (Exception exception)
            {
                _logger.LogError($"[Mesh] Reading {nodePath} of {prefabPath} failed: {exception}");
                return Result<PrefabNodeMeshDto>.Fail("Reading it failed: " + exception.Message);
            }
        }

        public Result<System.Collections.Generic.IReadOnlyList<MeshChoiceDto>> ListMeshes()
        {
            return _changes.ListMeshes();
        }

        public System.Threading.Tasks.Task<Result<string>> ChangeMeshAsync(string nodePath, string meshId)
        {
            return _changes.RunAsync(PrefabChange.ChangeMesh,
                prefab => _checker.SetMesh(prefab, nodePath, meshId),
                _ => nodePath);
        }

        public System.Threading.Tasks.Task<Result<string>> RemoveObjectAsync(string nodePath)
        {
            // For a removal the path function yields the parent's path instead of the removed
            // node's.
            return _changes.RunAsync(PrefabChange.RemoveObject,
                prefab => _checker.RemoveObject(prefab, nodePath),
                _ => ParentOf(nodePath));
        }

        /// <summary>
        /// Cuts at the last slash: "Root/Body/Hat" gives "Root/Body", while "Hat" or null gives an
        /// empty string.
        /// </summary>
        private static string ParentOf(string nodePath)
        {
            int slash = nodePath?.LastIndexOf('/') ?? -1;
            return slash < 0 ? string.Empty : nodePath.Substring(0, slash);
        }
    }
}
