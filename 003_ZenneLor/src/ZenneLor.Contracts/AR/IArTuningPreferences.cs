namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// AR runtime tuning preferences the render path needs: the skeletal
    /// follow's smoothing and the body-segmentation cutoff. Split off
    /// ICameraPreferences, which keeps panel persistence only.
    /// </summary>
    public interface IArTuningPreferences
    {
        /// 0..1 smoothing for the pose follow (0 = snappy, 1 = heavy).
        float? GetSmoothingFactor();
        void SetSmoothingFactor(float value);

        /// 0..1 body-segmentation mask cutoff (mask threshold): the cut sits
        /// inside the mask so the body occludes with no leak.
        float? GetBodyMaterialThreshold();
        void SetBodyMaterialThreshold(float value);
    }
}
