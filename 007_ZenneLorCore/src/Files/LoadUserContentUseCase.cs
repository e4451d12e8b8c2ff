using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Files
{
    /// <summary>
    /// Fetches the signed-in account's own uploads and publishes them to
    /// <see cref="UserContentStore"/>.
    ///
    /// <para>
    /// Two entry points, mirroring <see cref="Inventory.LoadInventoryUseCase"/>:
    /// <see cref="ExecuteAsync"/> always asks the server, <see cref="EnsureLoadedAsync"/>
    /// only when this account's list is not already in hand. Concurrent callers share
    /// one in-flight fetch rather than racing two and letting whichever lands last win.
    /// </para>
    /// </summary>
    public sealed class LoadUserContentUseCase
    {
        private readonly IUserContentRepository _repository;
        private readonly UserContentStore _store;
        private readonly ISessionTokenStore _tokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;

        private Task<Result<bool>> _inFlight;
        private string _inFlightAccount;

        public LoadUserContentUseCase(
            IUserContentRepository repository,
            UserContentStore store,
            ISessionTokenStore tokenStore,
            IJwtClaimsReader claimsReader,
            ILogger logger)
        {
            _repository = repository;
            _store = store;
            _tokenStore = tokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
        }

        /// <summary>
        /// Always hits the server, e.g. for an explicit Refresh button.
        /// Joins an already-running fetch for the same account rather than starting
        /// a second one.
        /// </summary>
        public Task<Result<bool>> ExecuteAsync()
        {
            var account = CurrentAccount();
            if (IsInFlightFor(account)) return _inFlight;

            _inFlightAccount = account;
            _inFlight = FetchAsync(account);
            return _inFlight;
        }

        /// <summary>
        /// Loads only when the store holds nothing, or holds a different account's:
        /// otherwise signing in as someone else would keep showing the last
        /// account's uploads, which is not a cache but the wrong data outright.
        /// </summary>
        public Task<Result<bool>> EnsureLoadedAsync()
        {
            var account = CurrentAccount();
            if (IsInFlightFor(account)) return _inFlight;
            if (_store.IsLoaded && _store.Account == account) return Task.FromResult(Result<bool>.Ok(true));

            return ExecuteAsync();
        }

        private bool IsInFlightFor(string account)
        {
            return _inFlight != null && !_inFlight.IsCompleted && _inFlightAccount == account;
        }

        private string CurrentAccount()
        {
            var token = _tokenStore.AccessToken;
            return string.IsNullOrEmpty(token) ? null : _claimsReader.ReadSubject(token);
        }

        private async Task<Result<bool>> FetchAsync(string account)
        {
            if (string.IsNullOrEmpty(account))
            {
                // No token at all means nobody is signed in. Publishing an empty
                // list (rather than leaving the previous account's behind) is the
                // whole point: a cleared or expired token must read as "no uploads".
                _store.SetItems(null, System.Array.Empty<InventoryItemDto>());
                return Result<bool>.Ok(true);
            }

            var result = await _repository.LoadAllAsync();

            // The account can change between the request and its reply. Discard
            // such a reply rather than publish it: it would overwrite the new
            // account's already-loaded list and mislabel it under its owner.
            if (account != CurrentAccount())
                return Result<bool>.Fail("Another account signed in while its uploads loaded.");

            if (!result.IsSuccess)
            {
                _logger.LogWarning("LoadUserContent failed: " + result.Error);
                // Publish an empty list rather than keeping whatever was there:
                // after a rejected request "the last thing we loaded" is no longer
                // answerable for this account at all. It is not filed under this
                // account, so a later EnsureLoadedAsync asks the server again.
                _store.SetItems(null, System.Array.Empty<InventoryItemDto>());
                return Result<bool>.Fail(result.Error);
            }

            _store.SetItems(account, result.Value);
            _logger.Log($"Loaded {result.Value.Count} local user-content items.");
            return Result<bool>.Ok(true);
        }
    }
}
