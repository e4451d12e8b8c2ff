namespace VelvoVo.ZenneLor.Contracts.AR
{
    /// <summary>
    /// Configuration payload for the AR session.
    /// Each field maps to a MediaPipe face landmarker or segmentation option.
    /// </summary>
    public sealed class ArConfigDto
    {
        public int NumFaces { get; init; }
        public float MinFaceDetectionConfidence { get; init; }
        public float MinFacePresenceConfidence { get; init; }
        public float MinFaceTrackingConfidence { get; init; }
        public bool OutputFaceBlendshapes { get; init; }
        public bool OutputFacialTransformationMatrixes { get; init; }
        public string FaceLandmarkerModelPath { get; init; }

        public bool OutputConfidenceMasks { get; init; }
        public bool OutputCategoryMask { get; init; }
        public string SegmentationModelPath { get; init; }

        public bool OutputSegmentation { get; init; }

        // Full-body pose landmarker. Drives the skeletal-chain follow.
        public float MinPoseDetectionConfidence { get; init; }
        public float MinPosePresenceConfidence { get; init; }
        public float MinPoseTrackingConfidence { get; init; }
        public string PoseModelPath { get; init; }

        public ImageSourceTypeDto DefaultImageSource { get; init; }

        public InferenceModeDto PreferableInferenceMode { get; init; }
    }
}
