/*
 * Starts the AR session. It marks the shared session store Starting before the controller plays,
 * and Running after.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR;

public sealed class StartArSessionUseCase
{
    readonly IArSessionController _controller;
    readonly ArSessionStore _arSessionStore;
    readonly ILogger _logger;

    public StartArSessionUseCase(IArSessionController controller, ArSessionStore arSessionStore, ILogger logger)
    {
        _controller = controller;
        _arSessionStore = arSessionStore;
        _logger = logger;
    }

    public void Execute()
    {
        _arSessionStore.SetStatus(ArSessionStatus.Starting);

        _controller.Play();

        // Running is set only after Play returns. If Play throws, the store stays at Starting and
        // nothing is logged.
        _arSessionStore.SetStatus(ArSessionStatus.Running);
        _logger.Log("AR session started.");
    }
}
