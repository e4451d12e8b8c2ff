using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Inventory;

namespace VelvoVo.ZenneLor.Core.Auth
{
    /// <summary>
    /// Works a session back online after the backend proved unreachable, and keeps an online one
    /// honest while being used.
    /// </summary>
    /// <remarks>
    /// The countdown is driven by engine time passed in, so it advances under a test without a thread
    /// waiting.
    /// </remarks>
    public sealed class SessionReconnector
    {
        // The first wait is what avoids a retry storm from a phone in the field; the cap keeps a recovery
        // prompt without making a device beat on a backend that stays down.
        private const float FirstRetrySeconds = 60f;
        private const float MaxRetrySeconds = 600f;
        private const float CheckCooldownSeconds = 60f;

        private readonly SessionStore _sessionStore;
        private readonly RefreshSessionUseCase _refreshSession;
        private readonly LoadInventoryUseCase _loadInventory;
        private readonly ILogger _logger;

        private float _secondsUntilCheckAllowed;
        private bool _attempting;
        private float _intervalSeconds = FirstRetrySeconds;
        private float _secondsUntilRetry = FirstRetrySeconds;

        public SessionReconnector(
            SessionStore sessionStore,
            RefreshSessionUseCase refreshSession,
            LoadInventoryUseCase loadInventory,
            ILogger logger)
        {
            _sessionStore = sessionStore;
            _refreshSession = refreshSession;
            _loadInventory = loadInventory;
            _logger = logger;
        }

        /// <summary>
        /// A request just found the backend unreachable, so the session is checked against the server.
        /// A check already allowed through is not doubled up: the answer is the same either way.
        /// </summary>
        public void ReportUnreachable()
        {
            if (!_sessionStore.IsLoggedIn || _sessionStore.IsOffline || _secondsUntilCheckAllowed > 0f)
            {
                return;
            }

            _secondsUntilCheckAllowed = CheckCooldownSeconds;
            CheckAsync();
        }

        public void Tick(float deltaSeconds)
        {
            _secondsUntilCheckAllowed = Math.Max(0f, _secondsUntilCheckAllowed - deltaSeconds);

            if (!_sessionStore.IsOffline)
            {
                _intervalSeconds = FirstRetrySeconds;
                _secondsUntilRetry = FirstRetrySeconds;
                return;
            }

            // Ticks run while the HTTP request is in flight: without this flag every frame in between
            // queues a second attempt behind it, which is the load the wait between tries exists to avoid.
            if (_attempting)
            {
                return;
            }

            _secondsUntilRetry -= deltaSeconds;
            if (_secondsUntilRetry > 0f)
            {
                return;
            }

            AttemptAsync();
        }

        private async Task AttemptAsync()
        {
            _attempting = true;
            try
            {
                if (await _refreshSession.ExecuteAsync() == SessionRefreshOutcome.Refreshed)
                {
                    _logger.Log("Reconnected; the session is back online.");
                    await _loadInventory.ExecuteAsync();
                    return;
                }

                _intervalSeconds = Math.Min(_intervalSeconds * 2f, MaxRetrySeconds);
                _secondsUntilRetry = _intervalSeconds;
            }
            catch (Exception exception)
            {
                _logger.LogError($"Reconnect attempt failed: {exception.Message}");
                _secondsUntilRetry = _intervalSeconds;
            }
            finally
            {
                _attempting = false;
            }
        }

        private async Task CheckAsync()
        {
            try
            {
                await _refreshSession.ExecuteAsync();
            }
            catch (Exception exception)
            {
                _logger.LogError($"Checking the server after a failed request threw: {exception.Message}");
            }
        }
    }
}
