/*
 * Serves the admin tag picker by reading two things from the item repository in turn: the whole
 * workflow-tag catalog, then the flags already on one item. An admin session and a non-empty item
 * id are checked before any repository call. Each failing read is logged and its error handed back
 * unchanged. Nothing is cached or written, and a success only bundles both reads into one view.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// Fetches the workflow-tag catalog and an item's assigned tags for the
    /// admin picker. Admin-only, like <see cref="SetItemWorkflowFlagsUseCase"/>.
    /// </summary>
    public sealed class LoadItemWorkflowTagsUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public LoadItemWorkflowTagsUseCase(
            IItemAdminRepository repository,
            SessionStore session,
            ILogger logger)
        {
            _repository = repository;
            _session = session;
            _logger = logger;
        }

        public async Task<Result<WorkflowTagsView>> ExecuteAsync(string itemId)
        {
            // Authorisation is checked before the id, so a non-admin caller gets the auth error
            // even when the id is empty.
            if (!_session.IsAdmin)
                return Result<WorkflowTagsView>.Fail("Not authorised: admin session required.");

            if (string.IsNullOrEmpty(itemId))
                return Result<WorkflowTagsView>.Fail("itemId is required.");

            var catalog = await _repository.GetWorkflowFlagCatalogAsync();
            if (!catalog.IsSuccess)
            {
                _logger.LogWarning("Load workflow-tag catalog failed: " + catalog.Error);
                return Result<WorkflowTagsView>.Fail(catalog.Error);
            }

            // This runs only when the catalog loaded, because a catalog failure returns early and
            // the item read never happens.
            var current = await _repository.GetItemWorkflowFlagsAsync(itemId);
            if (!current.IsSuccess)
            {
                _logger.LogWarning($"Load item workflow tags failed for '{itemId}': {current.Error}");
                return Result<WorkflowTagsView>.Fail(current.Error);
            }

            return Result<WorkflowTagsView>.Ok(new WorkflowTagsView(catalog.Value, current.Value));
        }
    }
}
