namespace VelvoVo.ZenneLor.Contracts.PostEffects
{
    // The Distortion post-processing settings. Defaults are a pure identity: Scale 1, Intensity 0,
    // CenterOffset 0 (dead centre), so a fresh (or reset) page leaves the frame untouched.
    public readonly struct DistortionState
    {
        public const float ViewportCenter = 0.5f;

        public DistortionState(float intensity, float centerOffsetX, float centerOffsetY, float scale, float blur,
            bool followFace)
        {
            Intensity = intensity;
            CenterOffsetX = centerOffsetX;
            CenterOffsetY = centerOffsetY;
            Scale = scale;
            Blur = blur;
            FollowFace = followFace;
        }

        public static DistortionState Default => new DistortionState
        {
            Intensity = 0f,
            CenterOffsetX = 0f,
            CenterOffsetY = 0f,
            Scale = 1f,
            Blur = 1f,
            FollowFace = false,
        };

        public float Intensity { get; init; }
        // Origin offset from the viewport centre.
        public float CenterOffsetX { get; init; }
        public float CenterOffsetY { get; init; }
        public float Scale { get; init; }
        public float Blur { get; init; }
        public bool FollowFace { get; init; }
    }
}
