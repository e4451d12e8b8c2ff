/*
 * Exposes current blendshape values keyed by name, plus an update event to subscribe to.
 */
using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.AR;

public interface IBlendshapeProvider {
    IReadOnlyDictionary<string, float> CurrentBlendshapes { get; }
    event Action? BlendshapesUpdated;
}
