/*
 * Persists an optional AR smoothing factor in Unity PlayerPrefs, reporting null until a value has
 * been written.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.AR
{
    public sealed class ArTuningPreferences : IArTuningPreferences
    {
        private const string SmoothingFactorKey = "ArSmoothingFactor";

        public float? GetSmoothingFactor()
        {
            // HasKey separates "never set" (null) from a stored 0, which GetFloat alone would also
            // return for a missing key.
            return PlayerPrefs.HasKey(SmoothingFactorKey)
                ? PlayerPrefs.GetFloat(SmoothingFactorKey)
                : (float?)null;
        }

        public void SetSmoothingFactor(float value)
        {
            // Save writes to disk now rather than waiting for application quit.
            PlayerPrefs.SetFloat(SmoothingFactorKey, value);
            PlayerPrefs.Save();
        }
    }
}
