/*
 * Subscribes to face-anchor updates in its constructor, and on each update pushes the tracked face
 * center to the distortion effect. It reads the store's FollowFace flag when each event arrives,
 * so toggling it takes effect on the next update without resubscribing. Dispose detaches the
 * handler; until Dispose is called, the provider keeps calling this driver.
 */
using System;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects
{
    /// <summary>
    /// Keeps the distortion effect centered over the user's face, each time the face anchor updates,
    /// whenever <c>DistortionState.FollowFace</c> is on and a face is tracked.
    /// </summary>
    public sealed class FaceFollowDistortionDriver : IDisposable
    {
        readonly PostEffectsStore _postEffectsStore;
        readonly IFaceAnchorProvider _faceAnchorProvider;
        readonly IPostEffectsService _postEffectsService;

        public FaceFollowDistortionDriver(
            PostEffectsStore postEffectsStore,
            IFaceAnchorProvider faceAnchorProvider,
            IPostEffectsService postEffectsService)
        {
            _postEffectsStore = postEffectsStore;
            _faceAnchorProvider = faceAnchorProvider;
            _postEffectsService = postEffectsService;
            _faceAnchorProvider.FaceAnchorUpdated += OnFaceAnchorUpdated;
        }

        void OnFaceAnchorUpdated()
        {
            // Checked first, so the provider's face state is not read at all while following is
            // off.
            if (!_postEffectsStore.Distortion.FollowFace) return;
            if (!_faceAnchorProvider.HasFace) return;
            // Only the center is passed here; the other distortion settings are not re-sent.
            _postEffectsService.ApplyDistortionCenter(
                _faceAnchorProvider.FaceCenterX,
                _faceAnchorProvider.FaceCenterY);
        }

        public void Dispose()
        {
            _faceAnchorProvider.FaceAnchorUpdated -= OnFaceAnchorUpdated;
        }
    }
}
