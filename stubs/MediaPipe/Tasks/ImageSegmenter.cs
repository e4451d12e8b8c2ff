// Stand-in for the MediaPipe Unity plugin's Tasks ImageSegmenter (MediaPipe is not on this machine). No model runs,
// so nothing is found: each image it is given is reported through the registered callback with all-zero masks the
// size of the image (two confidence masks, as it cannot know the model's categories, and/or a category mask), and
// is then disposed, as the task owns what it is sent.
using System.Collections.Generic;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;

namespace Mediapipe.Tasks.Vision.ImageSegmenter
{
    public sealed class ImageSegmenterOptions
    {
        public delegate void ResultCallback(ImageSegmenterResult segmentationResult, Image image, long timestampMillisec);

        public ImageSegmenterOptions(
            BaseOptions baseOptions,
            RunningMode runningMode = RunningMode.IMAGE,
            bool outputConfidenceMasks = true,
            bool outputCategoryMask = false,
            ResultCallback resultCallback = null)
        {
            this.outputConfidenceMasks = outputConfidenceMasks;
            this.outputCategoryMask = outputCategoryMask;
            this.resultCallback = resultCallback;
        }

        internal bool outputConfidenceMasks { get; }

        internal bool outputCategoryMask { get; }

        internal ResultCallback resultCallback { get; }
    }

    public readonly struct ImageSegmenterResult
    {
        public readonly List<Image> confidenceMasks;
        public readonly Image categoryMask;

        internal ImageSegmenterResult(List<Image> confidenceMasks, Image categoryMask)
        {
            this.confidenceMasks = confidenceMasks;
            this.categoryMask = categoryMask;
        }
    }

    public sealed class ImageSegmenter
    {
        private const int Categories = 2;

        private readonly ImageSegmenterOptions _options;

        private ImageSegmenter(ImageSegmenterOptions options)
        {
            _options = options;
        }

        public static ImageSegmenter CreateFromOptions(ImageSegmenterOptions options, GpuResources gpuResources = null) =>
            new ImageSegmenter(options);

        public void SegmentAsync(Image image, long timestampMillisec, ImageProcessingOptions? imageProcessingOptions = null)
        {
            int width = image.Width();
            int height = image.Height();
            List<Image> confidenceMasks = null;
            if (_options.outputConfidenceMasks)
            {
                confidenceMasks = new List<Image>(Categories);
                for (int i = 0; i < Categories; i++)
                {
                    confidenceMasks.Add(new Image(width, height, new float[width * height]));
                }
            }
            Image categoryMask = _options.outputCategoryMask
                ? new Image(ImageFormat.Gray8, width, height, new byte[width * height])
                : null;

            _options.resultCallback?.Invoke(new ImageSegmenterResult(confidenceMasks, categoryMask), image, timestampMillisec);
            image.Dispose();
        }

        public void Close()
        {
        }
    }
}
