/*
 * Sends messages from the shared logging contract to Unity's console, with each severity going to
 * the matching Debug method and each message prefixed by a bracketed tag so its source can be
 * picked out.
 */
using VelvoVo.ZenneLor.Contracts.Logging;
using UnityEngine;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Logging
{
    /// <summary>
    /// Unity-side <see cref="ILogger"/> backed by <see cref="Debug.Log"/>.
    /// </summary>
    public sealed class UnityLogger : ILogger
    {
        private readonly string _tag;

        /// <summary>
        /// With no argument the tag is "ZenneLor", so Log("ready") prints "[ZenneLor] ready".
        /// </summary>
        public UnityLogger(string tag = "ZenneLor")
        {
            _tag = tag;
        }

        public void Log(string message)
        {
            Debug.Log($"[{_tag}] {message}");
        }

        public void LogWarning(string message)
        {
            Debug.LogWarning($"[{_tag}] {message}");
        }

        public void LogError(string message)
        {
            Debug.LogError($"[{_tag}] {message}");
        }
    }
}
