namespace VelvoVo.ZenneLor.Contracts.PostEffects
{
    public interface IPostEffectsService
    {
        /// Applies Color Adjustments values to the live AR controller's volume profile.
        void ApplyColorAdjustments(ColorAdjustmentsState state);

        /// Applies Bloom values to the live AR controller's volume profile.
        void ApplyBloom(BloomState state);

        /// Applies radial distortion values to the live AR controller.
        void ApplyDistortion(DistortionState state);

        /// Applies only the distortion center (normalized viewport space,
        /// (0.5, 0.5) = screen center), leaving Amount untouched.
        void ApplyDistortionCenter(float centerX, float centerY);

        /// Applies Vignette values to the live AR controller's volume profile.
        void ApplyVignette(VignetteState state);
    }
}
