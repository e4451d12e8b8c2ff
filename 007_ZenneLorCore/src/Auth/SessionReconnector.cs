using System;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Inventory;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Brings an offline session back online once the server is reachable again.
///
/// While the session is offline, a timer retries the refresh and backs off while the server
/// stays unreachable: the interval doubles up to a fixed ceiling, and returns to the first
/// interval once the session is online again.
///
/// A request that found the server unreachable during an online session can also ask for an
/// immediate check, rate-limited by a cooldown.
/// </summary>
public sealed class SessionReconnector
{
    /// <summary>The first retry, and the floor the backoff returns to.</summary>
    private const float FirstRetrySeconds = 60f;

    /// <summary>How long the backoff may grow while the server stays unreachable.</summary>
    private const float MaxRetrySeconds = 600f;

    /// <summary>The least time between two checks prompted by failed requests, so a burst of
    /// failures does not turn into a burst of refreshes.</summary>
    private const float CheckCooldownSeconds = 60f;

    private readonly SessionStore _sessionStore;
    private readonly RefreshSessionUseCase _refreshSession;

    /// <summary>Rehydrates the account's cached data once the session is back online. Optional:
    /// without it reconnecting only reopens the session, and the data refills as it is needed.</summary>
    private readonly LoadInventoryUseCase? _loadInventory;
    private readonly ILogger _logger;

    private float _secondsUntilCheckAllowed;
    private bool _attempting;

    /// <summary>What the timer currently runs on; grows on failure, restarts once online.</summary>
    private float _intervalSeconds = FirstRetrySeconds;

    private float _secondsUntilRetry = FirstRetrySeconds;

    public SessionReconnector(SessionStore sessionStore,
        RefreshSessionUseCase refreshSession, LoadInventoryUseCase? loadInventory, ILogger logger)
    {
        _sessionStore = sessionStore;
        _refreshSession = refreshSession;
        _loadInventory = loadInventory;
        _logger = logger;
    }

    /// <summary>
    /// A request found the server unreachable. Asks straight away, rate-limited, so the session
    /// can drop to offline without waiting.
    /// </summary>
    public void ReportUnreachable()
    {
        if (!_sessionStore.IsLoggedIn || _sessionStore.IsOffline || _secondsUntilCheckAllowed > 0f)
            return;

        _secondsUntilCheckAllowed = CheckCooldownSeconds;

        _ = CheckAsync();
    }

    /// <summary>Advances the cooldown and the retry timer by the elapsed seconds.</summary>
    public void Tick(float deltaSeconds)
    {
        _secondsUntilCheckAllowed = Math.Max(0f, _secondsUntilCheckAllowed - deltaSeconds);

        // Nothing to restore: the session is not offline, and whatever the interval had grown to
        // described a server that was unreachable a while ago and so no longer matters.
        if (!_sessionStore.IsOffline)
        {
            _intervalSeconds = FirstRetrySeconds;
            _secondsUntilRetry = FirstRetrySeconds;
            return;
        }

        if (_attempting)
            return;

        _secondsUntilRetry -= deltaSeconds;

        if (_secondsUntilRetry > 0f)
            return;

        _ = AttemptAsync();
    }

    private async System.Threading.Tasks.Task AttemptAsync()
    {
        _attempting = true;

        try
        {
            if (await _refreshSession.ExecuteAsync() == SessionRefreshOutcome.Refreshed)
            {
                _logger.Log("Reconnected; the session is back online.");

                // Refill the account's cached data now that the service answers again.
                if (_loadInventory is not null)
                    await _loadInventory.ExecuteAsync();
            }
            else
            {
                // Still unreachable: wait longer before the next attempt, up to the ceiling.
                _intervalSeconds = Math.Min(_intervalSeconds * 2f, MaxRetrySeconds);
                _secondsUntilRetry = _intervalSeconds;
            }
        }
        catch (Exception ex)
        {
            // This runs unawaited from the tick, so nothing else would ever see the exception.
            _logger.LogError($"Reconnect attempt failed: {ex.Message}");
            _secondsUntilRetry = _intervalSeconds;
        }
        finally
        {
            _attempting = false;
        }
    }

    private async System.Threading.Tasks.Task CheckAsync()
    {
        try
        {
            await _refreshSession.ExecuteAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError($"Checking the server after a failed request threw: {ex.Message}");
        }
    }
}
