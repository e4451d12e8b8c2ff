// Stand-in for the MediaPipe Unity plugin's Tasks core options (MediaPipe is not on this machine).
// No model runs here, so nothing reads the options back.
namespace Mediapipe.Tasks.Core
{
    public sealed class BaseOptions
    {
        public enum Delegate
        {
            CPU
        }

        public BaseOptions(Delegate delegateCase = Delegate.CPU, string modelAssetPath = null)
        {
        }
    }
}

namespace Mediapipe.Tasks.Vision.Core
{
    public enum RunningMode
    {
        IMAGE,
        VIDEO,
        LIVE_STREAM
    }

    public readonly struct ImageProcessingOptions
    {
        public ImageProcessingOptions(int rotationDegrees = 0)
        {
        }
    }
}
