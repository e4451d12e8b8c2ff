/*
 * Keeps the prefab edit draft in step with the clone the item review store shows, for admin
 * sessions only. Execute remembers the last clone it handled by reference, so repeated calls do
 * nothing until a different clone is shown. It then clears the draft, shows the unsaved draft
 * again, or reads the prefab and loads the snapshot into the store. Reload reads the same prefab
 * again, but only when no unsaved or saving edits would be overwritten.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.ItemReview;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// Reads a staged item's prefab into the edit draft, and keeps what the viewer shows as
    /// the draft shows it.
    /// </summary>
    public sealed class LoadPrefabEditUseCase
    {
        private readonly IPrefabEditor _prefabEditor;
        private readonly PrefabEditStore _store;
        private readonly ItemReviewStore _itemReviewStore;
        private readonly PrefabPreview _preview;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        public LoadPrefabEditUseCase(
            IPrefabEditor prefabEditor,
            IItemPreviewer itemPreviewer,
            PrefabEditStore store,
            ItemReviewStore itemReviewStore,
            SessionStore sessionStore,
            ILogger logger)
        {
            _prefabEditor = prefabEditor;
            _store = store;
            _itemReviewStore = itemReviewStore;
            _preview = new PrefabPreview(prefabEditor, itemPreviewer, itemReviewStore);
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>
        /// The clone Execute last acted on. It starts null, so a first call with nothing shown
        /// returns at the reference check without clearing the store.
        /// </summary>
        private ItemCloneDto _loadedFor;

        public void Execute()
        {
            // Returning before _loadedFor is set means the clone shown at the time is still
            // handled on the first call made once the session is admin.
            if (!_sessionStore.IsAdmin)
            {
                return;
            }
            ItemCloneDto shown = _itemReviewStore.ShownClone;
            if (ReferenceEquals(shown, _loadedFor))
            {
                return;
            }
            // This is recorded before the read, so a failed read is not retried by Execute until a
            // different clone is shown.
            _loadedFor = shown;

            // When there is no real prefab to edit, the store is cleared only if it has no unsaved
            // edits. Edits therefore survive the item being deselected.
            if (shown == null || shown.ShowsStandIn || string.IsNullOrEmpty(shown.PrefabPath))
            {
                if (!_store.IsDirty)
                {
                    _store.Cleared();
                }
                return;
            }

            // Reloading an item that carries unsaved edits would replace the draft with what was last
            // uploaded. Showing the working copy again keeps both: the viewer shows it, and Save still
            // targets the same prefab.
            if (_store.IsDirty && _store.PrefabPath == shown.PrefabPath)
            {
                _preview.Show(_store.Draft, null);
                return;
            }
            // Unsaved edits for a different prefab are given up. The warning names both paths
            // before the read below loads the new prefab.
            if (_store.IsDirty)
            {
                _logger.LogWarning("[PrefabEdit] Dropped the edits not saved to " + _store.PrefabPath + ": "
                    + shown.PrefabPath + " is shown now.");
            }

            Result<PrefabSnapshotDto> result = _prefabEditor.Read(shown.PrefabPath);
            if (!result.IsSuccess)
            {
                _logger.LogWarning("[PrefabEdit] Couldn't read " + shown.PrefabPath + ": " + result.Error);
                _store.LoadFailed(shown.PrefabPath, result.Error);
                return;
            }
            _store.Loaded(result.Value);
        }

        public void Reload()
        {
            // Skips the reread when nothing is loaded, edits are unsaved, or a save is in
            // progress, so a reread never replaces work that has not been saved.
            if (!_sessionStore.IsAdmin || _store.PrefabPath == null || _store.IsDirty || _store.IsSaving)
            {
                return;
            }
            Result<PrefabSnapshotDto> result = _prefabEditor.Read(_store.PrefabPath);
            if (result.IsSuccess)
            {
                _store.Loaded(result.Value);
            }
            else
            {
                // Unlike a failed read in Execute, this only logs, and the store keeps the
                // snapshot it already had.
                _logger.LogWarning("[PrefabEdit] Couldn't read " + _store.PrefabPath + " again: " + result.Error);
            }
        }
    }
}
