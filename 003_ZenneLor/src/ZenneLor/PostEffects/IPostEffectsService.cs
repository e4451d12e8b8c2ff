namespace VelvoVo.ZenneLor.Contracts.PostEffects;

/// <summary>
/// The shared Post FX service, for sliders to retune.
/// </summary>
public interface IPostEffectsService
{
    void ApplyColorAdjustments(ColorAdjustmentsState state);

    void ApplyBloom(BloomState state);

    void ApplyDistortion(DistortionState state);

    /// <summary>
    /// Both coordinates of the distortion centre at once.
    /// </summary>
    void ApplyDistortionCenter(float centerX, float centerY);

    void ApplyVignette(VignetteState state);
}
