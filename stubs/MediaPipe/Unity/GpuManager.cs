// Stand-in for the MediaPipe Unity plugin's Mediapipe.Unity.GpuManager and InferenceMode (MediaPipe is not on this
// machine). There is no GPU here: initialization finds none, so the tasks run on the CPU path.
using System.Collections;

namespace Mediapipe.Unity
{
    public enum InferenceMode
    {
        CPU,
        GPU
    }

    public static class GpuManager
    {
        public static bool IsInitialized => false;

        public static GpuResources GpuResources => null;

        public static IEnumerator Initialize()
        {
            yield break;
        }

        public static GlContext GetGlContext() => null;

        public static void Shutdown()
        {
        }
    }
}
