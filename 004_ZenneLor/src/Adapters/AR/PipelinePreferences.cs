/*
 * Stores the chosen inference pipeline in PlayerPrefs as the enum member's name and reads it back
 * as a nullable value, null meaning unset or unreadable.
 */
using System;
using VelvoVo.ZenneLor.Contracts.AR;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.AR
{
    /// <summary>
    /// Persiste la preferencia de pipeline de inferencia seleccionado.
    /// </summary>
    public sealed class PipelinePreferences : IPipelinePreferences
    {
        private const string Key = "InferencePipeline";

        public InferencePipelineDto? GetPipeline()
        {
            if (!PlayerPrefs.HasKey(Key)) return null;

            // Stored text that TryParse rejects yields null instead of throwing, so a bad entry
            // looks the same as no entry.
            if (Enum.TryParse<InferencePipelineDto>(PlayerPrefs.GetString(Key), out var pipeline))
                return pipeline;

            return null;
        }

        public void SetPipeline(InferencePipelineDto pipeline)
        {
            // ToString writes the member name, which is the form GetPipeline parses back.
            PlayerPrefs.SetString(Key, pipeline.ToString());
            PlayerPrefs.Save();
        }
    }
}
