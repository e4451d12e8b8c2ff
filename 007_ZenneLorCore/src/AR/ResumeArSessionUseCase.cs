/*
 * Resumes the AR session through the controller, records Running in the shared store (which clears
 * any error and raises Changed), then logs the step.
 */
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR
{
    public sealed class ResumeArSessionUseCase
    {
        private readonly Contracts.AR.IArSessionController _controller;
        private readonly ArSessionStore _arSessionStore;
        private readonly ILogger _logger;

        public ResumeArSessionUseCase(
            Contracts.AR.IArSessionController controller, ArSessionStore arSessionStore, ILogger logger)
        {
            _controller = controller;
            _arSessionStore = arSessionStore;
            _logger = logger;
        }

        public void Execute()
        {
            // The controller call runs first, so if it throws, the store keeps its old status and
            // nothing is logged.
            _controller.Resume();
            _arSessionStore.SetStatus(Contracts.AR.ArSessionStatus.Running);
            _logger.Log("AR session resumed.");
        }
    }
}
