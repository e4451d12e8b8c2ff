/*
 * Reads and writes the default camera by name. Reads may yield null.
 */
namespace VelvoVo.ZenneLor.Contracts.AR;

public interface ICameraPreferences {
    string? GetDefaultCamera();
    void SetDefaultCamera(string cameraName);
}
