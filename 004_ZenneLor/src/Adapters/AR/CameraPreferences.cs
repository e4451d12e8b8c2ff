/*
 * Reads and writes the default camera name as one PlayerPrefs string, returning null when none has
 * been saved.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.AR
{
    /// <summary>
    /// Persiste la preferencia de cámara frontal/trasera.
    /// </summary>
    public sealed class CameraPreferences : ICameraPreferences
    {
        private const string Key = "DefaultCam";

        public string GetDefaultCamera() => PlayerPrefs.HasKey(Key) ? PlayerPrefs.GetString(Key) : null;

        public void SetDefaultCamera(string cameraName)
        {
            PlayerPrefs.SetString(Key, cameraName);
            // Save flushes to disk at once, so the choice persists without waiting for Unity's own
            // save on quit.
            PlayerPrefs.Save();
        }
    }
}
