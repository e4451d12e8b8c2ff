// Stand-in for the MediaPipe Unity plugin's Tasks FaceLandmarker (MediaPipe is not on this machine). No model runs:
// every image it is given is reported with no face found, in LIVE_STREAM mode through the registered callback
// (called at once, then the image is disposed, as the task owns what it is sent).
using System.Collections.Generic;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;
using UnityEngine;

namespace Mediapipe.Tasks.Vision.FaceLandmarker
{
    public sealed class FaceLandmarkerOptions
    {
        public delegate void ResultCallback(FaceLandmarkerResult faceLandmarksResult, Image image, long timestampMillisec);

        public FaceLandmarkerOptions(
            BaseOptions baseOptions,
            RunningMode runningMode = RunningMode.IMAGE,
            int numFaces = 1,
            float minFaceDetectionConfidence = 0.5f,
            float minFacePresenceConfidence = 0.5f,
            float minTrackingConfidence = 0.5f,
            bool outputFaceBlendshapes = false,
            bool outputFacialTransformationMatrixes = false,
            ResultCallback resultCallback = null)
        {
            this.resultCallback = resultCallback;
        }

        internal ResultCallback resultCallback { get; }
    }

    public readonly struct FaceLandmarkerResult
    {
        public readonly List<NormalizedLandmarks> faceLandmarks;
        public readonly List<Classifications> faceBlendshapes;
        public readonly List<Matrix4x4> facialTransformationMatrixes;

        private FaceLandmarkerResult(
            List<NormalizedLandmarks> faceLandmarks,
            List<Classifications> faceBlendshapes,
            List<Matrix4x4> facialTransformationMatrixes)
        {
            this.faceLandmarks = faceLandmarks;
            this.faceBlendshapes = faceBlendshapes;
            this.facialTransformationMatrixes = facialTransformationMatrixes;
        }

        // Empty lists with room for numFaces faces.
        public static FaceLandmarkerResult Alloc(int numFaces) =>
            new FaceLandmarkerResult(
                new List<NormalizedLandmarks>(numFaces),
                new List<Classifications>(numFaces),
                new List<Matrix4x4>(numFaces));

        public void CloneTo(ref FaceLandmarkerResult destination)
        {
            destination = new FaceLandmarkerResult(
                Lists.Copy(faceLandmarks),
                Lists.Copy(faceBlendshapes),
                Lists.Copy(facialTransformationMatrixes));
        }
    }

    public sealed class FaceLandmarker
    {
        private readonly FaceLandmarkerOptions _options;

        private FaceLandmarker(FaceLandmarkerOptions options)
        {
            _options = options;
        }

        public static FaceLandmarker CreateFromOptions(FaceLandmarkerOptions options, GpuResources gpuResources = null) =>
            new FaceLandmarker(options);

        // No face found: the result is left empty and false returned.
        public bool TryDetect(Image image, ImageProcessingOptions? imageProcessingOptions, ref FaceLandmarkerResult result)
        {
            result = FaceLandmarkerResult.Alloc(0);
            return false;
        }

        public bool TryDetectForVideo(Image image, long timestampMillisec, ImageProcessingOptions? imageProcessingOptions,
            ref FaceLandmarkerResult result) => TryDetect(image, imageProcessingOptions, ref result);

        public void DetectAsync(Image image, long timestampMillisec, ImageProcessingOptions? imageProcessingOptions = null)
        {
            _options.resultCallback?.Invoke(FaceLandmarkerResult.Alloc(0), image, timestampMillisec);
            image.Dispose();
        }

        public void Close()
        {
        }
    }
}
