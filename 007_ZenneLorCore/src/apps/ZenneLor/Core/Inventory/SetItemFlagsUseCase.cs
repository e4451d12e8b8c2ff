using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// Persists a per-item visibility flag (`is_published`), then updates
    /// the cached inventory so the scroller's next refresh reflects the
    /// new state without a full registry reseed. Currently only the
    /// published flag is editable from the panel.
    /// </summary>
    public sealed class SetItemFlagsUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly InventoryStore _store;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public SetItemFlagsUseCase(
            IItemAdminRepository repository,
            InventoryStore store,
            SessionStore session,
            ILogger logger)
        {
            _repository = repository;
            _store = store;
            _session = session;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(string itemId, bool isPublished)
        {
            if (!_session.IsAdmin)
                return Result<bool>.Fail("Not authorised: admin session required.");

            if (string.IsNullOrEmpty(itemId))
                return Result<bool>.Fail("itemId is required.");

            var result = await _repository.UpdateItemAsync(itemId, isPublished);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"SetItemPublished failed for '{itemId}': {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            _store.UpdateItemFlags(itemId, isPublished);
            _logger.Log($"Set item '{itemId}' published={isPublished}.");
            return Result<bool>.Ok(true);
        }
    }
}
