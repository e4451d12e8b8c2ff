using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.AR
{
    public interface IArSessionController
    {
        void Play();
        void Pause();
        void Resume();
        void Stop();
        void SelectCamera(int index);
        /// Picks which image source the AR task reads frames from (live camera,
        /// still image, or video) and restarts the task on it.
        void SelectImageSource(ImageSourceTypeDto type);
        /// Switches between the two AR pipelines: per-region MediaPipe tasks
        /// (face + segmentation) and the holistic landmarker with hull-derived
        /// segmentation (see AR-HOLISTIC-PLAN.md). Restarts the task on the new
        /// pipeline.
        void SelectInferencePipeline(InferencePipelineDto pipeline);
        IReadOnlyList<string> GetAvailableInputCameraNames();
        /// Pose-smoothing factor 0..1 (0 = snappy/raw, 1 = heavy smoothing) —
        /// feeds the skeletal follow's per-bone slerp. Applies immediately to
        /// the live follower; persisted through the preferences service by
        /// the interface's consumer (ArSessionViewModel), not here.
        void SetPoseSmoothingFactor(float value);
        /// Body-segmentation mask cutoff, 0..1 — a mask threshold: the cut sits
        /// inside the mask so the real body occludes with no leak. Applies
        /// immediately to the live controller; persisted by its consumer.
        void SetBodyMaterialThreshold(float value);
    }
}
