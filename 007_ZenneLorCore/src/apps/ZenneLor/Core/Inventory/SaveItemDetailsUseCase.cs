/*
 * Saves an item's title and description through the admin repository, then patches the in-memory
 * inventory store with the same values. Callers must hold an admin session and give a non-empty
 * item id, and both are checked before anything is written. A repository failure is logged and
 * returned, and the store is left as it was.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// Persists an item's title and description, then patches the cached
    /// inventory so the scroller reflects them without a full registry reseed.
    /// Mirrors <see cref="SetItemFlagsUseCase"/>.
    /// </summary>
    public sealed class SaveItemDetailsUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly InventoryStore _store;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public SaveItemDetailsUseCase(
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

        public async Task<Result<bool>> ExecuteAsync(string itemId, string name, string description)
        {
            if (!_session.IsAdmin)
                return Result<bool>.Fail("Not authorised: admin session required.");

            if (string.IsNullOrEmpty(itemId))
                return Result<bool>.Fail("itemId is required.");

            // The repository write comes first, so the cached inventory is only patched with
            // values the registry accepted.
            var result = await _repository.UpdateItemDetailsAsync(itemId, name, description);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"SaveItemDetails failed for '{itemId}': {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            // This runs only on success, and name and description go through as given, so the
            // cache holds exactly what was sent.
            _store.UpdateItemDetails(itemId, name, description);
            _logger.Log($"Saved title/description to registry for item '{itemId}'.");
            return Result<bool>.Ok(true);
        }
    }
}
