/*
 * Unity asset holding the AR session's tuning as serialized private fields behind read-only
 * properties, so Inspector values reach code but cannot be changed through them. Besides plain
 * values it builds image sources from the web-camera size, static texture and video path, clamps
 * the per-model inference intervals to at least 1, and tells output cameras apart by name.
 */
using System;
using Mediapipe.Tasks.Vision.Core;
using Mediapipe.Unity;
using Unity.InferenceEngine;
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
    // The AR session's settings asset: where the models are and how they run, how often each one does, and the
    // image sources the session reads frames from.
    [CreateAssetMenu(fileName = "ArSettings", menuName = "ZenneLor/ArSettings")]
    public sealed class ArSettings : ScriptableObject
    {
        /// <summary>
        /// Unity stores an enum field as its integer value, so reordering or inserting members here
        /// or in InferencePipeline changes what saved assets select.
        /// </summary>
        public enum AssetLoaderKind
        {
            AssetBundle,
            StreamingAssets,
            Local
        }

        public enum InferencePipeline
        {
            SeparateGraphs,
            Holistic
        }

        /// <summary>
        /// Header attributes only group fields in the Inspector; they have no effect at run time.
        /// </summary>
        [Header("Pipeline")]
        [SerializeField] private AssetLoaderKind _assetLoaderType = AssetLoaderKind.StreamingAssets;
        /// <summary>
        /// Field initializers are defaults for newly created assets; an existing asset keeps its
        /// saved values.
        /// </summary>
        [SerializeField] private InferenceMode _preferableInferenceMode = InferenceMode.CPU;
        [SerializeField] private InferencePipeline _pipeline = InferencePipeline.SeparateGraphs;
        [SerializeField] private RunningMode _runningMode = RunningMode.LIVE_STREAM;

        [Header("Image Sources")]
        [SerializeField] private ImageSourceType _defaultImageSource = ImageSourceType.WebCamera;
        /// <summary>
        /// The requested web-camera size is read only by BuildWebCamSource; no property exposes it.
        /// </summary>
        [SerializeField] private int _webCamWidth = 1280;
        [SerializeField] private int _webCamHeight = 720;
        /// <summary>
        /// Neither the texture nor the video path is checked here; both are passed unchanged to
        /// their sources.
        /// </summary>
        [SerializeField] private Texture _staticImage;
        [SerializeField] private string _videoPath;
        /// <summary>
        /// IsOutputCamera matches each entry as a case-insensitive substring, so "OBS Virtual
        /// Camera 2" is also excluded; a null or empty array excludes nothing.
        /// </summary>
        [Tooltip("Cameras that show the app's own output (matched by part of the name), never offered as input.")]
        [SerializeField] private string[] _outputCameraNames = { "OBS Virtual Camera" };

        [Header("Face")]
        [SerializeField] private string _faceLandmarkerModelPath = "face_landmarker_v2_with_blendshapes.bytes";
        /// <summary>
        /// Not clamped by its property, unlike the three inference intervals.
        /// </summary>
        [SerializeField] private int _numFaces = 1;
        /// <summary>
        /// Range limits only the Inspector slider; these getters do not clamp values saved outside
        /// it.
        /// </summary>
        [SerializeField, Range(0, 1)] private float _minFaceDetectionConfidence = 0.5f;
        [SerializeField, Range(0, 1)] private float _minFacePresenceConfidence = 0.5f;
        [SerializeField, Range(0, 1)] private float _minFaceTrackingConfidence = 0.5f;
        [SerializeField] private bool _outputFaceBlendshapes = true;
        [SerializeField] private bool _outputFacialTransformationMatrixes = true;

        [Header("Body Segmentation")]
        [SerializeField] private string _segmentationModelPath = "selfie_segmenter.bytes";
        [SerializeField] private bool _outputConfidenceMasks = true;
        [SerializeField] private bool _outputCategoryMask;
        /// <summary>
        /// Read through SegmentationInferenceInterval, which raises 0 or a negative value to 1.
        /// </summary>
        [SerializeField] private int _segmentationInferenceInterval = 1;
        /// <summary>
        /// The model and compute shader come from Unity's inference engine; no null check is made
        /// here.
        /// </summary>
        [SerializeField] private ModelAsset _modnetModel;
        [SerializeField] private ComputeShader _modnetShader;

        [Header("Pose")]
        [SerializeField] private string _poseModelPath = "pose_landmarker_lite.bytes";
        [SerializeField, Range(0, 1)] private float _minPoseDetectionConfidence = 0.5f;
        [SerializeField, Range(0, 1)] private float _minPosePresenceConfidence = 0.5f;
        [SerializeField] private bool _outputSegmentation;
        [SerializeField] private int _poseInferenceInterval = 1;

        [Header("Holistic")]
        [SerializeField] private string _holisticModelPath = "holistic_landmarker.bytes";
        [SerializeField, Range(0, 1)] private float _minHolisticFaceDetectionConfidence = 0.5f;
        [SerializeField, Range(0, 1)] private float _minHolisticFaceSuppressionThreshold = 0.3f;
        [SerializeField, Range(0, 1)] private float _minHolisticFaceLandmarksConfidence = 0.5f;
        [SerializeField, Range(0, 1)] private float _minHolisticPoseDetectionConfidence = 0.5f;
        [SerializeField, Range(0, 1)] private float _minHolisticPoseSuppressionThreshold = 0.3f;
        [SerializeField, Range(0, 1)] private float _minHolisticPoseLandmarksConfidence = 0.5f;
        [SerializeField, Range(0, 1)] private float _minHolisticHandLandmarksConfidence = 0.5f;
        [SerializeField] private bool _outputHolisticFaceBlendshapes = true;
        [SerializeField] private bool _outputHolisticSegmentationMask = true;

        [Header("Hair Segmentation")]
        [SerializeField] private string _hairModelPath = "hair_segmenter.bytes";
        /// <summary>
        /// The default of 2 is kept by HairInferenceInterval; a saved 0 becomes 1, so the model
        /// then runs every frame.
        /// </summary>
        [SerializeField] private int _hairInferenceInterval = 2;

        [Header("Profiling")]
        [SerializeField] private bool _enableProfiling;
        /// <summary>
        /// Not clamped; it passes through exactly as saved.
        /// </summary>
        [SerializeField] private float _profilingReportInterval = 5;

        /// <summary>
        /// Getters only, so run-time code can read these settings but not change the asset through
        /// them.
        /// </summary>
        public AssetLoaderKind AssetLoaderType => _assetLoaderType;
        public InferenceMode PreferableInferenceMode => _preferableInferenceMode;
        public InferencePipeline Pipeline => _pipeline;
        public RunningMode RunningMode => _runningMode;
        public ImageSourceType DefaultImageSource => _defaultImageSource;

        public string FaceLandmarkerModelPath => _faceLandmarkerModelPath;
        public int NumFaces => _numFaces;
        public float MinFaceDetectionConfidence => _minFaceDetectionConfidence;
        public float MinFacePresenceConfidence => _minFacePresenceConfidence;
        public float MinFaceTrackingConfidence => _minFaceTrackingConfidence;
        public bool OutputFaceBlendshapes => _outputFaceBlendshapes;
        public bool OutputFacialTransformationMatrixes => _outputFacialTransformationMatrixes;

        public string SegmentationModelPath => _segmentationModelPath;
        public bool OutputConfidenceMasks => _outputConfidenceMasks;
        public bool OutputCategoryMask => _outputCategoryMask;
        public ModelAsset ModnetModel => _modnetModel;
        public ComputeShader ModnetShader => _modnetShader;

        public string PoseModelPath => _poseModelPath;
        public float MinPoseDetectionConfidence => _minPoseDetectionConfidence;
        public float MinPosePresenceConfidence => _minPosePresenceConfidence;
        public bool OutputSegmentation => _outputSegmentation;

        public string HolisticModelPath => _holisticModelPath;
        public float MinHolisticFaceDetectionConfidence => _minHolisticFaceDetectionConfidence;
        public float MinHolisticFaceSuppressionThreshold => _minHolisticFaceSuppressionThreshold;
        public float MinHolisticFaceLandmarksConfidence => _minHolisticFaceLandmarksConfidence;
        public float MinHolisticPoseDetectionConfidence => _minHolisticPoseDetectionConfidence;
        public float MinHolisticPoseSuppressionThreshold => _minHolisticPoseSuppressionThreshold;
        public float MinHolisticPoseLandmarksConfidence => _minHolisticPoseLandmarksConfidence;
        public float MinHolisticHandLandmarksConfidence => _minHolisticHandLandmarksConfidence;
        public bool OutputHolisticFaceBlendshapes => _outputHolisticFaceBlendshapes;
        public bool OutputHolisticSegmentationMask => _outputHolisticSegmentationMask;

        public string HairModelPath => _hairModelPath;

        // Every how many frames each model runs; the session divides the frame count by these, so never below 1.
        public int SegmentationInferenceInterval => Mathf.Max(1, _segmentationInferenceInterval);
        /// <summary>
        /// Mathf.Max(1, x): -3 or 0 gives 1, while 4 stays 4.
        /// </summary>
        public int PoseInferenceInterval => Mathf.Max(1, _poseInferenceInterval);
        public int HairInferenceInterval => Mathf.Max(1, _hairInferenceInterval);

        public bool EnableProfiling => _enableProfiling;
        public float ProfilingReportInterval => _profilingReportInterval;

        /// <summary>
        /// Each Build call constructs a new source, so calling one twice yields two separate
        /// objects.
        /// </summary>
        public ImageSource BuildWebCamSource() => new WebCamSource(_webCamWidth, _webCamHeight);

        public ImageSource BuildStaticImageSource() => new StaticImageSource(_staticImage);

        public ImageSource BuildVideoSource() => new VideoSource(_videoPath);

        /// <summary>
        /// With the default entry, "obs virtual camera (2)" returns true and "Integrated Webcam"
        /// false; a null or empty name is never an output camera.
        /// </summary>
        public bool IsOutputCamera(string cameraName)
        {
            if (string.IsNullOrEmpty(cameraName) || _outputCameraNames == null)
            {
                return false;
            }
            foreach (string outputName in _outputCameraNames)
            {
                // Empty entries are skipped because IndexOf with an empty string returns 0 and
                // would match every camera.
                if (!string.IsNullOrEmpty(outputName) &&
                    cameraName.IndexOf(outputName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
