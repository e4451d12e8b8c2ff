/*
 * Stores on/off flags for three experimental features in PlayerPrefs as 1 or 0, with one key per
 * enum value. Get returns null for a flag never set, so callers can apply their own default.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.AR
{
    public sealed class ExperimentalFeaturesPreferences : IExperimentalFeaturesPreferences
    {
        /// <summary>
        /// Changing any of these key strings orphans values already saved under the old key.
        /// </summary>
        private const string HairSegmentationKey = "ArExperimentalFeatures";
        private const string VideoUploadsKey = "ExperimentalVideoUploads";
        private const string ModelUploadsKey = "ExperimentalModelUploads";

        public bool? Get(ExperimentalFeature feature)
        {
            var key = KeyOf(feature);
            // Any nonzero stored integer reads as true, not just 1.
            return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetInt(key) != 0 : (bool?)null;
        }

        public void Set(ExperimentalFeature feature, bool isOn)
        {
            PlayerPrefs.SetInt(KeyOf(feature), isOn ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Both Get and Set go through this mapping, so an enum value without a case makes both
        /// throw ArgumentOutOfRangeException until a key is added here.
        /// </summary>
        private static string KeyOf(ExperimentalFeature feature)
        {
            switch (feature)
            {
                case ExperimentalFeature.HairSegmentation:
                    return HairSegmentationKey;
                case ExperimentalFeature.VideoUploads:
                    return VideoUploadsKey;
                case ExperimentalFeature.ModelUploads:
                    return ModelUploadsKey;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(feature), feature, null);
            }
        }
    }
}
