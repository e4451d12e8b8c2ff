// Stand-in for the MediaPipe Unity plugin's Tasks PoseLandmarker (MediaPipe is not on this machine). No model runs:
// every image it is given is reported through the registered callback with no pose found (no landmarks, and no
// segmentation masks, which come one per pose); the image is then disposed, as the task owns what it is sent.
using System.Collections.Generic;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;

namespace Mediapipe.Tasks.Vision.PoseLandmarker
{
    public sealed class PoseLandmarkerOptions
    {
        public delegate void ResultCallback(PoseLandmarkerResult poseLandmarksResult, Image image, long timestampMillisec);

        public PoseLandmarkerOptions(
            BaseOptions baseOptions,
            RunningMode runningMode = RunningMode.IMAGE,
            int numPoses = 1,
            float minPoseDetectionConfidence = 0.5f,
            float minPosePresenceConfidence = 0.5f,
            float minTrackingConfidence = 0.5f,
            bool outputSegmentationMasks = false,
            ResultCallback resultCallback = null)
        {
            this.resultCallback = resultCallback;
        }

        internal ResultCallback resultCallback { get; }
    }

    public readonly struct PoseLandmarkerResult
    {
        public readonly List<NormalizedLandmarks> poseLandmarks;
        public readonly List<Image> segmentationMasks;

        internal PoseLandmarkerResult(List<NormalizedLandmarks> poseLandmarks, List<Image> segmentationMasks)
        {
            this.poseLandmarks = poseLandmarks;
            this.segmentationMasks = segmentationMasks;
        }

        // The masks are shared with the copy, not duplicated.
        public void CloneTo(ref PoseLandmarkerResult destination)
        {
            destination = new PoseLandmarkerResult(Lists.Copy(poseLandmarks), Lists.Copy(segmentationMasks));
        }
    }

    public sealed class PoseLandmarker
    {
        private readonly PoseLandmarkerOptions _options;

        private PoseLandmarker(PoseLandmarkerOptions options)
        {
            _options = options;
        }

        public static PoseLandmarker CreateFromOptions(PoseLandmarkerOptions options, GpuResources gpuResources = null) =>
            new PoseLandmarker(options);

        public void DetectAsync(Image image, long timestampMillisec, ImageProcessingOptions? imageProcessingOptions = null)
        {
            _options.resultCallback?.Invoke(new PoseLandmarkerResult(new List<NormalizedLandmarks>(), null), image, timestampMillisec);
            image.Dispose();
        }

        public void Close()
        {
        }
    }
}
