/*
 * Saves the chosen inference pipeline in PlayerPrefs as the enum member's name and parses it back
 * on read.
 */
using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.AR
{
    public sealed class PipelinePreferences : IPipelinePreferences
    {
        private const string Key = "InferencePipeline";

        public InferencePipelineDto? GetPipeline()
        {
            if (!PlayerPrefs.HasKey(Key))
            {
                return null;
            }

            var raw = PlayerPrefs.GetString(Key);
            // A stored string that no longer parses, such as a renamed member, yields null instead
            // of throwing; Enum.TryParse also accepts numeric strings.
            return System.Enum.TryParse<InferencePipelineDto>(raw, out var pipeline) ? pipeline : (InferencePipelineDto?)null;
        }

        public void SetPipeline(InferencePipelineDto pipeline)
        {
            // Storing the name keeps saved values valid if members are reordered, but renaming a
            // member invalidates them.
            PlayerPrefs.SetString(Key, pipeline.ToString());
            PlayerPrefs.Save();
        }
    }
}
