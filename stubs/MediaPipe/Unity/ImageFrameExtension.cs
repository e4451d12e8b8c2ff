// Stand-in for the MediaPipe Unity plugin's Mediapipe.Unity.ImageFrameExtension (MediaPipe is not on this machine).
namespace Mediapipe.Unity
{
    public static class ImageFrameExtension
    {
        // Copies one channel, as 0..1 (bytes / 255, floats as they are), row by row into normalizedChannelData,
        // mirrored left to right when isMirrored. False when the image is gone, the channel doesn't exist or the
        // array is not width * height long.
        public static bool TryReadChannelNormalized(this Image image, int channelNumber, float[] normalizedChannelData, bool isMirrored = false)
        {
            int width = image.Width();
            int height = image.Height();
            int channels = image.Channels;
            if (image.IsDisposed || channelNumber < 0 || channelNumber >= channels ||
                normalizedChannelData == null || normalizedChannelData.Length != width * height)
            {
                return false;
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int source = (y * width + (isMirrored ? width - 1 - x : x)) * channels + channelNumber;
                    normalizedChannelData[y * width + x] = image.Floats != null ? image.Floats[source] : image.Bytes[source] / 255f;
                }
            }
            return true;
        }
    }
}
