using System;

namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// Per-frame anchor pose for equipment that rides the tracked face —
    /// normalized [0,1] image coordinates (x,y), MediaPipe's convention:
    /// (0,0) is the frame's top-left, which the renderer maps onto the web
    /// camera quad's transform at AR start.
    /// </summary>
    public interface IFaceAnchorProvider
    {
        /// True once the first anchor has been provided: gates showing the
        /// piece, so it never sits at a placeholder position. Not face presence.
        bool HasFace { get; }

        /// Normalized image coordinates of the face center.
        float FaceCenterX { get; }
        float FaceCenterY { get; }

        /// Fired after every updated anchor frame.
        event Action FaceAnchorUpdated;
    }
}
