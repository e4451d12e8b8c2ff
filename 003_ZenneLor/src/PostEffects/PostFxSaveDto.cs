namespace VelvoVo.ZenneLor.Contracts.PostEffects
{
    // One row of the post-FX library — a named, saved set of frame-finish settings
    // that can be applied again later without rebuilding it.
    public sealed class PostFxSaveDto
    {
        public string name { get; init; }
        public int type { get; init; }
        public PostFxSettingsDto settings { get; init; }
    }

    // The complete post-FX settings value as persisted and transported: one block per
    // operator, named like the properties they carry.
    public sealed class PostFxSettingsDto
    {
        public ColorAdjustmentsState color { get; init; }
        public BloomState bloom { get; init; }
        public DistortionState distortion { get; init; }
        public VignetteState vignette { get; init; }
    }
}
