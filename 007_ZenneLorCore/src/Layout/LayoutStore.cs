using System;
using VelvoVo.ZenneLor.Contracts.Layout;

namespace VelvoVo.ZenneLor.Core.Layout
{
    /// <summary>
    /// State for the layout preferences the player adjusts from the settings screen: how wide the primary
    /// navigation shows.
    ///
    /// Holds the setting in memory, mirroring what <see cref="ILayoutPreferences"/> has saved, and publishes
    /// each change so a sidebar can re-size without the screen having to reach for it.
    /// </summary>
    public sealed class LayoutStore
    {
        public event Action Changed;

        /// <summary>How wide the primary navigation shows, loaded and saved by <see cref="ILayoutPreferences"/>.</summary>
        public PrimaryNavSize PrimaryNavSize { get; private set; }

        internal void SetPrimaryNavSize(PrimaryNavSize size)
        {
            PrimaryNavSize = size;
            Changed?.Invoke();
        }
    }
}
