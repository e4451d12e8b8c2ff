/*
 * Data shapes that configure AR tracking, with no logic of their own. Enums choose the image
 * source, the inference device, the inference pipeline and the body segmentation model. Init-only
 * classes group face, segmentation and pose thresholds with their model paths, a body segmentation
 * choice, and a camera name with its index. All values are fixed once an object initializer has
 * set them.
 */
namespace VelvoVo.ZenneLor.Contracts.AR;

/// <summary>
/// Each member has an explicit value, so reordering the members leaves every integer value
/// unchanged.
/// </summary>
public enum ImageSourceTypeDto {
    WebCamera = 0,
    Image = 1,
    Video = 2,
}

public enum InferenceModeDto {
    CPU = 0,
    GPU = 1,
}

public enum InferencePipelineDto {
    SeparateGraphs = 0,
    Holistic = 1,
}

public enum BodySegmentationModelDto {
    MediaPipe = 0,
    Modnet = 1,
}

/// <summary>
/// The confidence thresholds are plain floats with no range check, and each model path may be null.
/// </summary>
public sealed class ArConfigDto {
    public int NumFaces { get; init; }

    public float MinFaceDetectionConfidence { get; init; }
    public float MinFacePresenceConfidence { get; init; }
    public float MinFaceTrackingConfidence { get; init; }
    public bool OutputFaceBlendshapes { get; init; }
    public bool OutputFacialTransformationMatrixes { get; init; }
    public string? FaceLandmarkerModelPath { get; init; }

    public bool OutputConfidenceMasks { get; init; }
    public bool OutputCategoryMask { get; init; }
    public string? SegmentationModelPath { get; init; }
    public bool OutputSegmentation { get; init; }

    public float MinPoseDetectionConfidence { get; init; }
    public float MinPosePresenceConfidence { get; init; }
    public float MinPoseTrackingConfidence { get; init; }
    public string? PoseModelPath { get; init; }

    public ImageSourceTypeDto DefaultImageSource { get; init; }
    public InferenceModeDto PreferableInferenceMode { get; init; }
}

public sealed class BodySegmentationDto {
    public BodySegmentationModelDto Model { get; init; }
    public int ModnetInputShortSide { get; init; }
}

public sealed class CameraDeviceDto {
    public string? Name { get; init; }
    public int Index { get; init; }
}
