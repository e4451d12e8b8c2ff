using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    public sealed class LoadInventoryUseCase
    {
        private readonly IInventoryRepository _repository;
        private readonly IInventoryCache _cache;
        private readonly InventoryStore _store;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        // Concurrent callers await one fetch instead of each issuing their
        // own, so a panel opening while a load is already running shares it
        // rather than starting a second request.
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

        /// <summary>
        /// Always hits the server, e.g. for an explicit Refresh button.
        /// Joins an already-running fetch rather than starting a second one.
        /// </summary>
        public Task<Result<bool>> ExecuteAsync()
        {
            if (IsInFlight) return _inFlight;

            _inFlight = FetchAsync();
            return _inFlight;
        }

        /// <summary>
        /// Loads only when nothing is cached yet, keeping panel-open paths
        /// idempotent regardless of call order or how many panels open.
        /// Joins an in-flight fetch first: awaiting ExecuteAsync unconditionally
        /// would skip that and start a redundant second fetch.
        /// </summary>
        public Task<Result<bool>> EnsureLoadedAsync()
        {
            if (IsInFlight) return _inFlight;
            if (_store.IsLoaded) return Task.FromResult(Result<bool>.Ok(true));

            return ExecuteAsync();
        }

        private bool IsInFlight => _inFlight != null && !_inFlight.IsCompleted;

        private async Task<Result<bool>> FetchAsync()
        {
            // An explicit offline login never contacts the server at all: the
            // user chose this, so a network they have asked to avoid is not
            // something to keep retrying.
            if (_sessionStore.IsOffline)
                return LoadFromCache();

            var result = await _repository.LoadAsync();
            if (!result.IsSuccess)
            {
                _logger.LogWarning("LoadInventory failed: " + result.Error);
                // The server was not reached at all: keep the last loaded copy
                // rather than blanking the panel, whether this session began
                // offline or live-then-lost-its-network.
                //
                // A rejected request takes the other branch on purpose. Serving a
                // stale copy after the server refuses us would hide a sign-in that
                // has gone wrong, and pressing Retry would then just redraw the
                // same list forever.
                if (ServerFailure.IsUnreachable(result.StatusCode))
                {
                    var cached = LoadFromCache();
                    if (cached.IsSuccess) return cached;
                }
                return Result<bool>.Fail(result.Error, result.StatusCode);
            }

            _store.SetItems(result.Value);
            _cache.Save(result.Value);

            _logger.Log($"Loaded {result.Value.Count} inventory items.");
            return Result<bool>.Ok(true);
        }

        /// <summary>
        /// Publishes the registry as it was last downloaded and saved on this
        /// device.
        /// </summary>
        private Result<bool> LoadFromCache()
        {
            var cached = _cache.Load();
            if (!cached.IsSuccess)
            {
                _logger.LogWarning("No saved inventory to use offline: " + cached.Error);
                return Result<bool>.Fail(cached.Error);
            }

            _store.SetItems(cached.Value);
            _logger.Log($"Loaded {cached.Value.Count} inventory items saved on this device.");
            return Result<bool>.Ok(true);
        }
    }
}
