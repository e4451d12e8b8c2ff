using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// What the editor knows about a prefab's render-pipeline warnings, and the outcome of the last fix.
    /// </summary>
    /// <remarks>
    /// The warnings are bound to a <b>prefab path</b>: checking another prefab drops the message about the
    /// previous one's last fix instead of reporting it.
    /// </remarks>
    public sealed class PrefabWarningsStore
    {
        public event System.Action Changed;

        /// <summary>The prefab the warnings belong to; null until checked.</summary>
        public string PrefabPath { get; private set; }

        public IReadOnlyList<PrefabWarningDto> Warnings { get; private set; } = System.Array.Empty<PrefabWarningDto>();

        /// <summary>Why the warnings could not be read, when that is the case.</summary>
        public string CheckError { get; private set; }

        public PrefabChange? Changing { get; private set; }
        public bool IsChanging => Changing.HasValue;

        /// <summary>Which fix the current <see cref="Message"/> reports.</summary>
        public PrefabChange? LastChange { get; private set; }

        public string Message { get; private set; }
        public bool MessageIsError { get; private set; }

        internal void Checked(string prefabPath, IReadOnlyList<PrefabWarningDto> warnings)
        {
            Forget(prefabPath);

            PrefabPath = prefabPath;
            Warnings = warnings ?? System.Array.Empty<PrefabWarningDto>();
            CheckError = null;
            Changed?.Invoke();
        }

        internal void CheckFailed(string prefabPath, string error)
        {
            Forget(prefabPath);

            PrefabPath = prefabPath;
            Warnings = System.Array.Empty<PrefabWarningDto>();
            CheckError = error;
            Changed?.Invoke();
        }

        /// <summary>No prefab is open, or the check no longer applies to it.</summary>
        internal void Cleared()
        {
            if (PrefabPath == null && CheckError == null && Message == null) return;

            PrefabPath = null;
            Warnings = System.Array.Empty<PrefabWarningDto>();
            CheckError = null;
            LastChange = null;
            Message = null;
            MessageIsError = false;
            Changed?.Invoke();
        }

        internal void Began(PrefabChange change)
        {
            Changing = change;
            LastChange = change;
            Message = null;
            MessageIsError = false;
            Changed?.Invoke();
        }

        internal void Finished(string message, bool isError)
        {
            Changing = null;
            Message = message;
            MessageIsError = isError;
            Changed?.Invoke();
        }

        private void Forget(string prefabPath)
        {
            if (prefabPath == PrefabPath) return;

            LastChange = null;
            Message = null;
            MessageIsError = false;
        }
    }
}
