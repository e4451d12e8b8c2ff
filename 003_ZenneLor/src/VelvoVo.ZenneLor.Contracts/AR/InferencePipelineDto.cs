namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// Which inference pipeline drives the session.
    /// </summary>
    public enum InferencePipelineDto
    {
        /// <summary>The existing path: FaceLandmarker + ImageSegmenter,
        /// each on its own thread.</summary>
        SeparateGraphs = 0,

        /// <summary>The new path: one holistic landmarker (pose + face +
        /// hands landmark sets) on a single thread, with the body silhouette
        /// derived from its pose-landmark hull. Under development — Phase 2
        /// of AR-HOLISTIC-PLAN.md.</summary>
        Holistic = 1,
    }
}
