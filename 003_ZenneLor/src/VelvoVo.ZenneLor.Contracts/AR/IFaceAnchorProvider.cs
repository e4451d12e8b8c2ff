/*
 * Reports whether a face is present and its centre coordinates, with an update event.
 */
using System;

namespace VelvoVo.ZenneLor.Contracts.AR;

public interface IFaceAnchorProvider {
    bool HasFace { get; }
    float FaceCenterX { get; }
    float FaceCenterY { get; }
    event Action? FaceAnchorUpdated;
}
