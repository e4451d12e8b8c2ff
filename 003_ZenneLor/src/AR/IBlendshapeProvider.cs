using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// A reading of the tracked face's expression coefficients — MediaPipe's
    /// ARKit-style blendshapes (eyeLookDownLeft, jawOpen, mouthSmileRight, …),
    /// one 0..1 weight per channel. Presence-only: empty while no face is
    /// tracked (see IFaceAnchorProvider) or the task doesn't emit
    /// blendshapes, so consumers rest their pieces the same way.
    /// Capture/behavior code (snapshots, expression-reactive pieces) reads
    /// this instead of the concrete face tracker.
    /// </summary>
    public interface IBlendshapeProvider
    {
        IReadOnlyDictionary<string, float> CurrentBlendshapes { get; }

        /// Fired on every updated frame (same cadence as
        /// IFaceAnchorProvider.FaceAnchorUpdated) — null/empty included.
        event Action BlendshapesUpdated;
    }
}
