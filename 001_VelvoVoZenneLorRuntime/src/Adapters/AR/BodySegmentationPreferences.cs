/*
 * Stores an integer body-segmentation level in PlayerPrefs, reads an older string setting as a
 * fallback, and removes that older setting once a level is saved.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.AR
{
    public sealed class BodySegmentationPreferences : IBodySegmentationPreferences
    {
        private const string LevelKey = "ArBodySegmentationLevel";
        private const string LegacyModelKey = "ArBodySegmentation";
        private const string LegacyMediaPipe = "MediaPipe";

        public int? GetBodySegmentationLevel()
        {
            // The level key always wins when present; the legacy string is consulted only without
            // it.
            if (PlayerPrefs.HasKey(LevelKey))
            {
                return PlayerPrefs.GetInt(LevelKey);
            }

            // A legacy value equal to "MediaPipe" maps to level 0; any other or missing legacy
            // value yields null.
            return PlayerPrefs.GetString(LegacyModelKey, string.Empty) == LegacyMediaPipe
                ? 0
                : (int?)null;
        }

        public void SetBodySegmentationLevel(int level)
        {
            PlayerPrefs.SetInt(LevelKey, level);
            // Deleting the legacy key means later reads never fall back to it again.
            PlayerPrefs.DeleteKey(LegacyModelKey);
            PlayerPrefs.Save();
        }
    }
}
