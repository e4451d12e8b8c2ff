using System;
using VelvoVo.ZenneLor.Contracts.Layout;

namespace VelvoVo.ZenneLor.Core.Layout
{
    /// <summary>
    /// The stored navigation layout choices. Presentation reads these to size the nav.
    /// </summary>
    public sealed class LayoutStore
    {
        public PrimaryNavSize PrimaryNavSize { get; private set; }
        public SecondaryNavSize SecondaryNavSize { get; private set; }

        public event Action Changed;

        internal void SetPrimaryNavSize(PrimaryNavSize size)
        {
            PrimaryNavSize = size;
            Changed?.Invoke();
        }

        internal void SetSecondaryNavSize(SecondaryNavSize size)
        {
            SecondaryNavSize = size;
            Changed?.Invoke();
        }
    }
}
