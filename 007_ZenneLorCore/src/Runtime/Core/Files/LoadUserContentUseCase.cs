using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Files
{
    /// <summary>
    /// Pulls the *signed-in account's* uploads. Keyed on the account, not just load-once: the uploads
    /// button is on the main menu, so the store outlives the session and signing in as someone new
    /// must not show the previous account's files.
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

        public Task<Result<bool>> ExecuteAsync()
        {
            var account = CurrentAccount();
            if (IsInFlightFor(account))
            {
                return _inFlight;
            }

            _inFlightAccount = account;
            _inFlight = FetchAsync(account);
            return _inFlight;
        }

        /// <summary>
        /// Loaded is not enough on its own — it must be loaded *for this account*. Signing in can
        /// complete while the previous account's fetch is still in flight, and that fetch must not be
        /// handed back as this account's uploads.
        /// </summary>
        public Task<Result<bool>> EnsureLoadedAsync()
        {
            var account = CurrentAccount();
            if (IsInFlightFor(account))
            {
                return _inFlight;
            }

            if (_store.IsLoaded && _store.Account == account)
            {
                return Task.FromResult(Result<bool>.Ok(true));
            }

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
                // Nobody to fetch for: clear rather than leave a previous account's uploads sitting
                // under the next sign-in.
                _store.SetItems(null, System.Array.Empty<Contracts.Inventory.InventoryItemDto>());
                return Result<bool>.Ok(true);
            }

            var result = await _repository.LoadAllAsync();
            if (account != CurrentAccount())
            {
                // The account changed mid-fetch; what came back belongs to the old one.
                return Result<bool>.Fail("Another account signed in while its uploads loaded.");
            }

            if (!result.IsSuccess)
            {
                _logger.LogWarning("LoadUserContent failed: " + result.Error);
                _store.SetItems(null, System.Array.Empty<Contracts.Inventory.InventoryItemDto>());
                return Result<bool>.Fail(result.Error);
            }

            _store.SetItems(account, result.Value);
            _logger.Log("Loaded " + result.Value.Count + " local user-content items.");
            return Result<bool>.Ok(true);
        }
    }
}
