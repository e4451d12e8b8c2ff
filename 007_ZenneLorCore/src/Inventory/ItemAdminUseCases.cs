/*
 * Admin-side item editing: loading an item's tag data, saving its title and description, toggling
 * its published flag, and replacing its workflow tags. Each ExecuteAsync runs the same guard
 * order: admin session first, then a non-empty itemId, then the repository. A failed repository
 * Result is logged as a warning and its error is passed on unchanged. Only the details and publish
 * use cases patch the shared InventoryStore, and only after the repository succeeds. Tag loading
 * and tag saving read and write the repository alone.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// One tag-editor load: the tag catalog plus the item's current tags. Both feed the panel.
    /// </summary>
    public sealed class WorkflowTagsView
    {
        public IReadOnlyList<WorkflowFlagDto> Catalog { get; }
        public IReadOnlyList<WorkflowFlagDto> Current { get; }

        /// <summary>
        /// Stores both list references exactly as passed, with no null check. A caller that builds
        /// the view by hand can therefore hand the panel a null list.
        /// </summary>
        public WorkflowTagsView(IReadOnlyList<WorkflowFlagDto> catalog, IReadOnlyList<WorkflowFlagDto> current)
        {
            Catalog = catalog;
            Current = current;
        }
    }

    /// <summary>
    /// Admin-only: fetches the tag catalog and this item's current tags for the editor. Snapshot read, not a cached store.
    /// </summary>
    public sealed class LoadItemWorkflowTagsUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public LoadItemWorkflowTagsUseCase(IItemAdminRepository repository, SessionStore session, ILogger logger)
        {
            _repository = repository;
            _session = session;
            _logger = logger;
        }

        /// <summary>
        /// Steps run in a fixed order: authorisation, id check, catalog fetch, item-tag fetch. A
        /// non-admin caller gets the authorisation error even when itemId is also empty. The two
        /// awaits run one after the other, not concurrently.
        /// </summary>
        public async Task<Result<WorkflowTagsView>> ExecuteAsync(string itemId)
        {
            if (!_session.IsAdmin)
            {
                return Result<WorkflowTagsView>.Fail("Not authorised: admin session required.");
            }

            // IsNullOrEmpty lets whitespace-only ids through, so an id such as " " reaches the
            // repository.
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<WorkflowTagsView>.Fail("itemId is required.");
            }

            var catalog = await _repository.GetWorkflowFlagCatalogAsync();
            if (!catalog.IsSuccess)
            {
                _logger.LogWarning("Load workflow-tag catalog failed: " + catalog.Error);
                return Result<WorkflowTagsView>.Fail(catalog.Error);
            }

            // This runs only if the catalog fetch succeeded, so a catalog failure never queries
            // the item's tags.
            var current = await _repository.GetItemWorkflowFlagsAsync(itemId);
            if (!current.IsSuccess)
            {
                _logger.LogWarning("Load item workflow tags failed for '" + itemId + "': " + current.Error);
                return Result<WorkflowTagsView>.Fail(current.Error);
            }

            // The view is built only when both reads succeed. Any failure returns a Fail with no
            // partial view.
            return Result<WorkflowTagsView>.Ok(new WorkflowTagsView(catalog.Value, current.Value));
        }
    }

    /// <summary>
    /// Admin-only: persists title/description for the active language and patches the store. Non-English
    /// save goes to the translation table so other languages stay intact.
    /// </summary>
    public sealed class SaveItemDetailsUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly InventoryStore _store;
        private readonly SessionStore _session;
        private readonly LanguageStore _languageStore;
        private readonly ILogger _logger;

        public SaveItemDetailsUseCase(
            IItemAdminRepository repository,
            InventoryStore store,
            SessionStore session,
            LanguageStore languageStore,
            ILogger logger)
        {
            _repository = repository;
            _store = store;
            _session = session;
            _languageStore = languageStore;
            _logger = logger;
        }

        /// <summary>
        /// Only itemId is validated. name and description go to the repository and the store as
        /// given, including null or empty values.
        /// </summary>
        public async Task<Result<bool>> ExecuteAsync(string itemId, string name, string description)
        {
            if (!_session.IsAdmin)
            {
                return Result<bool>.Fail("Not authorised: admin session required.");
            }

            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // Language is read once, so the repository branch and the log line always use the same
            // value. For example, if Language equals SourceLanguage, the base item row is updated.
            // Any other value goes to UpdateItemTranslationAsync together with that language.
            var language = _languageStore.Language;
            var result = language == LanguageStore.SourceLanguage
                ? await _repository.UpdateItemDetailsAsync(itemId, name, description)
                : await _repository.UpdateItemTranslationAsync(itemId, language, name, description);

            // On failure the store is left untouched, so the local copy never shows text the
            // repository rejected.
            if (!result.IsSuccess)
            {
                _logger.LogWarning("SaveItemDetails failed for '" + itemId + "': " + result.Error);
                return Result<bool>.Fail(result.Error);
            }

            // PATCH rather than SetItems so other fields and browse state survive.
            _store.UpdateItemDetails(itemId, name, description);
            // The store patch carries no language, so after a non-source save the store holds the
            // translated text for this item.
            _logger.Log("Saved title/description (" + language + ") to registry for item '" + itemId + "'.");
            return Result<bool>.Ok(true);
        }
    }

    /// <summary>
    /// Admin-only: publish/unpublish an item and patch the store.
    /// </summary>
    public sealed class SetItemFlagsUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly InventoryStore _store;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public SetItemFlagsUseCase(IItemAdminRepository repository, InventoryStore store, SessionStore session, ILogger logger)
        {
            _repository = repository;
            _store = store;
            _session = session;
            _logger = logger;
        }

        /// <summary>
        /// Passing false for isPublished unpublishes the item. The same flow handles both
        /// directions.
        /// </summary>
        public async Task<Result<bool>> ExecuteAsync(string itemId, bool isPublished)
        {
            if (!_session.IsAdmin)
            {
                return Result<bool>.Fail("Not authorised: admin session required.");
            }

            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // This is the only repository call here, and it carries just the published flag for
            // the item.
            var result = await _repository.UpdateItemAsync(itemId, isPublished);
            if (!result.IsSuccess)
            {
                _logger.LogWarning("SetItemPublished failed for '" + itemId + "': " + result.Error);
                return Result<bool>.Fail(result.Error);
            }

            // Runs only after the repository reports success, which keeps the store behind the
            // repository rather than ahead of it.
            _store.UpdateItemFlags(itemId, isPublished);
            _logger.Log("Set item '" + itemId + "' published=" + isPublished + ".");
            return Result<bool>.Ok(true);
        }
    }

    /// <summary>
    /// Admin-only: replace-all set of workflow tags.
    /// </summary>
    public sealed class SetItemWorkflowFlagsUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public SetItemWorkflowFlagsUseCase(IItemAdminRepository repository, SessionStore session, ILogger logger)
        {
            _repository = repository;
            _session = session;
            _logger = logger;
        }

        /// <summary>
        /// The whole tag set is sent in one call. No tags are added or removed one at a time here,
        /// and no InventoryStore is touched.
        /// </summary>
        public async Task<Result<bool>> ExecuteAsync(string itemId, IReadOnlyList<int> flagIds)
        {
            if (!_session.IsAdmin)
            {
                return Result<bool>.Fail("Not authorised: admin session required.");
            }

            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // A null flagIds becomes an empty list, so the repository always receives a non-null
            // collection. Duplicates and unknown ids are not filtered here.
            var ids = flagIds ?? new List<int>();
            var result = await _repository.SetItemWorkflowFlagsAsync(itemId, ids);
            if (!result.IsSuccess)
            {
                _logger.LogWarning("SetItemWorkflowFlags failed for '" + itemId + "': " + result.Error);
                return Result<bool>.Fail(result.Error);
            }

            // The logged count is the raw list length, duplicates included. For example, flagIds
            // {3, 3, 7} logs count=3.
            _logger.Log("Set item '" + itemId + "' workflow tags (count=" + ids.Count + ").");
            return Result<bool>.Ok(true);
        }
    }
}
