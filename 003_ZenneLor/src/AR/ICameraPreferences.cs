namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// Pure panel persistence — the device (camera name) a session should
    /// auto-start on. AR runtime tuning (smoothing, body-segmentation mask
    /// cutoff) lives in IArTuningPreferences.
    /// </summary>
    public interface ICameraPreferences
    {
        /// Device to auto-start on, by name — names are stable for a webcam
        /// (index is position and shifts). Null for no/unknown preference.
        string GetDefaultCamera();
        void SetDefaultCamera(string cameraName);
    }
}
