// Stand-in for the MediaPipe Unity plugin's Tasks HolisticLandmarker (MediaPipe is not on this machine). No model
// runs: every image it is given is reported with nobody found (empty face and pose landmarks, no blendshape, and no
// segmentation mask, which follows the pose), in LIVE_STREAM mode through the registered callback; the image is then
// disposed, as the task owns what it is sent.
using System.Collections.Generic;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;

namespace Mediapipe.Tasks.Vision.HolisticLandmarker
{
    public sealed class HolisticLandmarkerOptions
    {
        public delegate void ResultCallback(in HolisticLandmarkerResult holisticLandmarkerResult, Image image, long timestampMillisec);

        public HolisticLandmarkerOptions(
            BaseOptions baseOptions,
            RunningMode runningMode = RunningMode.IMAGE,
            float minFaceDetectionConfidence = 0.5f,
            float minFaceSuppressionThreshold = 0.3f,
            float minFaceLandmarksConfidence = 0.5f,
            float minPoseDetectionConfidence = 0.5f,
            float minPoseSuppressionThreshold = 0.3f,
            float minPoseLandmarksConfidence = 0.5f,
            float minHandLandmarksConfidence = 0.5f,
            bool outputFaceBlendshapes = false,
            bool outputSegmentationMask = false,
            ResultCallback resultCallback = null)
        {
            this.resultCallback = resultCallback;
        }

        internal ResultCallback resultCallback { get; }
    }

    public readonly struct HolisticLandmarkerResult
    {
        public readonly NormalizedLandmarks faceLandmarks;
        public readonly Classifications faceBlendshapes;
        public readonly NormalizedLandmarks poseLandmarks;
        public readonly Image segmentationMask;

        private HolisticLandmarkerResult(
            NormalizedLandmarks faceLandmarks,
            Classifications faceBlendshapes,
            NormalizedLandmarks poseLandmarks,
            Image segmentationMask)
        {
            this.faceLandmarks = faceLandmarks;
            this.faceBlendshapes = faceBlendshapes;
            this.poseLandmarks = poseLandmarks;
            this.segmentationMask = segmentationMask;
        }

        internal static HolisticLandmarkerResult Nobody() =>
            new HolisticLandmarkerResult(
                new NormalizedLandmarks(new List<Components.Containers.NormalizedLandmark>()),
                new Classifications(new List<Category>()),
                new NormalizedLandmarks(new List<Components.Containers.NormalizedLandmark>()),
                null);

        // The mask is shared with the copy, not duplicated.
        public void CloneTo(ref HolisticLandmarkerResult destination)
        {
            destination = new HolisticLandmarkerResult(
                faceLandmarks.Clone(), faceBlendshapes.Clone(), poseLandmarks.Clone(), segmentationMask);
        }
    }

    public sealed class HolisticLandmarker
    {
        private readonly HolisticLandmarkerOptions _options;

        private HolisticLandmarker(HolisticLandmarkerOptions options)
        {
            _options = options;
        }

        public static HolisticLandmarker CreateFromOptions(HolisticLandmarkerOptions options, GpuResources gpuResources = null) =>
            new HolisticLandmarker(options);

        // Nobody found: the result is left empty and false returned.
        public bool TryDetect(Image image, ref HolisticLandmarkerResult result)
        {
            result = HolisticLandmarkerResult.Nobody();
            return false;
        }

        public bool TryDetectForVideo(Image image, long timestampMillisec, ref HolisticLandmarkerResult result) =>
            TryDetect(image, ref result);

        public void DetectAsync(Image image, long timestampMillisec)
        {
            _options.resultCallback?.Invoke(HolisticLandmarkerResult.Nobody(), image, timestampMillisec);
            image.Dispose();
        }

        public void Close()
        {
        }
    }
}
