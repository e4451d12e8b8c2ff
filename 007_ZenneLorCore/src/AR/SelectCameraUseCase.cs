/*
 * Lets a caller list input cameras, try one live and keep one as the default. Preview switches the
 * running session and the store's camera name but writes no preference. Save only writes the
 * preference and leaves the running session as it is.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.AR
{
    public sealed class SelectCameraUseCase
    {
        private readonly IArSessionController _controller;
        private readonly ICameraPreferences _cameraPreferences;
        private readonly ArSessionStore _arSessionStore;
        private readonly ILogger _logger;

        public SelectCameraUseCase(
            IArSessionController controller,
            ICameraPreferences cameraPreferences,
            ArSessionStore arSessionStore,
            ILogger logger)
        {
            _controller = controller;
            _cameraPreferences = cameraPreferences;
            _arSessionStore = arSessionStore;
            _logger = logger;
        }

        public IReadOnlyList<string> GetAvailableInputCameraNames()
        {
            return _controller.GetAvailableInputCameraNames();
        }

        public void Preview(int cameraIndex, string cameraName)
        {
            // The controller is given the index while the store gets the name. The caller must
            // keep the two matched, since nothing here checks that the name belongs to that index.
            _controller.SelectCamera(cameraIndex);
            _arSessionStore.SetActiveCamera(cameraName);
            _logger.Log($"Camera preview: {cameraName}");
        }

        public void Save(string cameraName)
        {
            _cameraPreferences.SetDefaultCamera(cameraName);
            _logger.Log($"Camera saved: {cameraName}");
        }
    }
}
