/*
 * Stops the AR session through the controller, then marks the shared session store Stopped and
 * logs it.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR;

public sealed class StopArSessionUseCase
{
    readonly IArSessionController _controller;
    readonly ArSessionStore _arSessionStore;
    readonly ILogger _logger;

    public StopArSessionUseCase(IArSessionController controller, ArSessionStore arSessionStore, ILogger logger)
    {
        _controller = controller;
        _arSessionStore = arSessionStore;
        _logger = logger;
    }

    public void Execute()
    {
        _controller.Stop();

        // No in-between status is set, and the store changes only once Stop has returned.
        _arSessionStore.SetStatus(ArSessionStatus.Stopped);
        _logger.Log("AR session stopped.");
    }
}
