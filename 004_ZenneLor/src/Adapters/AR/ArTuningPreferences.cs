using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.AR
{
    /// <summary>
    /// Persists the inference tuning values in PlayerPrefs. A missing key
    /// means "never saved" and reads back null rather than zero.
    /// </summary>
    public sealed class ArTuningPreferences : IArTuningPreferences
    {
        private const string SmoothingFactorKey = "ArSmoothingFactor";
        private const string BodyMaterialThresholdKey = "ArBodyMaterialThreshold";

        public float? GetSmoothingFactor() => GetFloat(SmoothingFactorKey);

        public void SetSmoothingFactor(float value) => SetFloat(SmoothingFactorKey, value);

        public float? GetBodyMaterialThreshold() => GetFloat(BodyMaterialThresholdKey);

        public void SetBodyMaterialThreshold(float value) => SetFloat(BodyMaterialThresholdKey, value);

        private static float? GetFloat(string key)
        {
            return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetFloat(key) : (float?)null;
        }

        private static void SetFloat(string key, float value)
        {
            PlayerPrefs.SetFloat(key, value);
            PlayerPrefs.Save();
        }
    }
}
