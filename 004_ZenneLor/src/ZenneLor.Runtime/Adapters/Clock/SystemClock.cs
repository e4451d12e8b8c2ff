using VelvoVo.ZenneLor.Contracts.Common;
using System;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Clock
{
    /// <summary>
    /// Adapter sobre el reloj del sistema. Los consumidores piden siempre
    /// la interfaz <see cref="IClock"/>.
    /// </summary>
    public sealed class SystemClock : IClock
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
