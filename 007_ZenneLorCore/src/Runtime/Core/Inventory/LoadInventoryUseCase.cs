/*
 * Loads the inventory into the in-memory store: from the server when online, and from the device
 * cache when offline or when the server is unreachable. Concurrent callers share one fetch,
 * because while a fetch task is still running both entry points hand back that same task instead
 * of starting another. A successful server load replaces the store's items and saves them to the
 * cache, while a cache load only fills the store.
 */
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using System.Threading.Tasks;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    public sealed class LoadInventoryUseCase
    {
        private readonly IInventoryRepository _repository;
        private readonly IInventoryCache _cache;
        private readonly InventoryStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;
        /// <summary>
        /// The most recent fetch task. It is kept after completion, but IsInFlight treats a
        /// completed task as absent, so the next call starts a fresh fetch.
        /// </summary>
        private Task<Result<bool>> _inFlight;

        public LoadInventoryUseCase(
            IInventoryRepository repository,
            IInventoryCache cache,
            InventoryStore store,
            SessionStore sessionStore,
            ILogger logger)
        {
            _repository = repository;
            _cache = cache;
            _store = store;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public Task<Result<bool>> ExecuteAsync()
        {
            if (IsInFlight)
            {
                return _inFlight;
            }

            _inFlight = FetchAsync();
            return _inFlight;
        }

        /// <summary>
        /// Skips the fetch when the store already reports loaded and returns an already-completed
        /// Ok, whereas ExecuteAsync always refetches unless a fetch is running.
        /// </summary>
        public Task<Result<bool>> EnsureLoadedAsync()
        {
            if (IsInFlight)
            {
                return _inFlight;
            }

            if (_store.IsLoaded)
            {
                return Task.FromResult(Result<bool>.Ok(true));
            }

            return ExecuteAsync();
        }

        private bool IsInFlight
        {
            get { return _inFlight != null && !_inFlight.IsCompleted; }
        }

        private async Task<Result<bool>> FetchAsync()
        {
            if (_sessionStore.IsOffline)
            {
                return LoadFromCache();
            }

            var result = await _repository.LoadAsync();
            if (!result.IsSuccess)
            {
                _logger.LogWarning("LoadInventory failed: " + result.Error);
                // Falls back to the cache only for status codes counted as unreachable. If the
                // cache also fails, the original server error and status code are returned, not
                // the cache error.
                if (ServerFailure.IsUnreachable(result.StatusCode))
                {
                    var cached = LoadFromCache();
                    if (cached.IsSuccess)
                    {
                        return cached;
                    }
                }

                return Result<bool>.Fail(result.Error, result.StatusCode);
            }

            _store.SetItems(result.Value);
            _cache.Save(result.Value);
            _logger.Log("Loaded " + result.Value.Count + " inventory items.");
            return Result<bool>.Ok(true);
        }

        private Result<bool> LoadFromCache()
        {
            // The cache is only read here; it is written solely after a successful server load.
            var cached = _cache.Load();
            if (!cached.IsSuccess)
            {
                _logger.LogWarning("No saved inventory to use offline: " + cached.Error);
                return Result<bool>.Fail(cached.Error);
            }

            _store.SetItems(cached.Value);
            _logger.Log("Loaded " + cached.Value.Count + " inventory items saved on this device.");
            return Result<bool>.Ok(true);
        }
    }
}
