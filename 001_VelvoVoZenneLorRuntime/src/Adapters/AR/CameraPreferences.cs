/*
 * Keeps the default camera's name in PlayerPrefs and returns null when none has been chosen.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.AR
{
    public sealed class CameraPreferences : ICameraPreferences
    {
        private const string Key = "DefaultCam";

        public string GetDefaultCamera()
        {
            // Without HasKey, GetString would return an empty string, indistinguishable from a
            // stored empty name.
            return PlayerPrefs.HasKey(Key) ? PlayerPrefs.GetString(Key) : null;
        }

        public void SetDefaultCamera(string cameraName)
        {
            PlayerPrefs.SetString(Key, cameraName);
            PlayerPrefs.Save();
        }
    }
}
