/*
 * Replaces one item's whole set of workflow flags through the admin repository after checking for
 * an admin session and a non-empty item id. The flag ids go over as one list. A repository failure
 * is logged with the item id, and its error is returned. Unlike the title and description save, no
 * in-memory store is touched.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// Like <see cref="SetItemFlagsUseCase"/> but for the
    /// <c>workflow_flags</c> subset. Replaces the full set of assigned
    /// workflow flags atomically; no incremental add/remove because the
    /// picker posts the full list on Save.
    /// </summary>
    public sealed class SetItemWorkflowFlagsUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public SetItemWorkflowFlagsUseCase(
            IItemAdminRepository repository,
            SessionStore session,
            ILogger logger)
        {
            _repository = repository;
            _session = session;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(
            string itemId,
            IReadOnlyList<int> flagIds)
        {
            if (!_session.IsAdmin)
                return Result<bool>.Fail("Not authorised: admin session required.");

            if (string.IsNullOrEmpty(itemId))
                return Result<bool>.Fail("itemId is required.");

            // A null list becomes an empty one, so the repository is never handed null and the
            // count logged below reads 0 instead of throwing.
            var ids = flagIds ?? new List<int>();
            var result = await _repository.SetItemWorkflowFlagsAsync(itemId, ids);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"SetItemWorkflowFlags failed for '{itemId}': {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            _logger.Log($"Set item '{itemId}' workflow tags (count={ids.Count}).");
            return Result<bool>.Ok(true);
        }
    }
}
