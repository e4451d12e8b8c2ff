/*
 * Exposes the machine's current UTC time through the IClock abstraction.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Clock
{
    public sealed class SystemClock : IClock
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
