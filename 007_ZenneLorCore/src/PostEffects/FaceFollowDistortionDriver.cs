using System;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.PostEffects;

namespace VelvoVo.ZenneLor.Core.PostEffects;

/// <summary>
/// Drives the distortion effect's center from the face anchor: subscribes to
/// every <see cref="IFaceAnchorProvider.FaceAnchorUpdated"/> tick and, while
/// <c>Distortion.FollowFace</c> is on and a face is tracked, moves the center
/// via <see cref="IPostEffectsService.ApplyDistortionCenter"/>.
///
/// Static mode is a clean no-op: <c>ApplyDistortionCenter</c> is simply never
/// called while the flag is off — whatever center was last applied simply
/// sits there. The same holds while no face is tracked.
/// </summary>
public sealed class FaceFollowDistortionDriver : IDisposable
{
    private readonly PostEffectsStore _postEffectsStore;
    private readonly IFaceAnchorProvider _faceAnchorProvider;
    private readonly IPostEffectsService _postEffectsService;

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

    private void OnFaceAnchorUpdated()
    {
        if (!_postEffectsStore.Distortion.FollowFace)
        {
            return;
        }

        if (!_faceAnchorProvider.HasFace)
        {
            return;
        }

        _postEffectsService.ApplyDistortionCenter(_faceAnchorProvider.FaceCenterX, _faceAnchorProvider.FaceCenterY);
    }

    public void Dispose()
    {
        _faceAnchorProvider.FaceAnchorUpdated -= OnFaceAnchorUpdated;
    }
}
