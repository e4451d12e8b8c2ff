/*
 * Exposes the current UTC time as a property behind an interface.
 */
using System;

namespace VelvoVo.ZenneLor.Contracts.Common
{
    public interface IClock
    {
        DateTime UtcNow { get; }
    }
}
