using System;

namespace VelvoVo.ZenneLor.Core.Settings
{
    /// <summary>
    /// One picture of edit mode: whether it is on.
    /// </summary>
    public sealed class EditModeStore
    {
        public event Action Changed;

        public bool IsEnabled { get; private set; }

        internal void Set(bool enabled)
        {
            if (IsEnabled == enabled) return;

            IsEnabled = enabled;
            Changed?.Invoke();
        }
    }
}
