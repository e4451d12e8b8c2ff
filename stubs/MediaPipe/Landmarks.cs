// Stand-in for the MediaPipe Unity plugin's landmark containers (MediaPipe is not on this machine): the protobuf
// Mediapipe.NormalizedLandmark(List), which the project only names, and the Tasks containers its code reads.
using System.Collections.Generic;

namespace Mediapipe
{
    public sealed class NormalizedLandmark
    {
    }

    public sealed class NormalizedLandmarkList
    {
    }
}

namespace Mediapipe.Tasks.Components.Containers
{
    // x and y are normalized to the image (0..1, y down); z is depth at about the same scale as x.
    public readonly struct NormalizedLandmark
    {
        public readonly float x;
        public readonly float y;
        public readonly float z;
    }

    public readonly struct NormalizedLandmarks
    {
        public readonly List<NormalizedLandmark> landmarks;

        internal NormalizedLandmarks(List<NormalizedLandmark> landmarks)
        {
            this.landmarks = landmarks;
        }

        internal NormalizedLandmarks Clone() => new NormalizedLandmarks(landmarks == null ? null : new List<NormalizedLandmark>(landmarks));
    }

    public readonly struct Category
    {
        public readonly float score;
        public readonly string categoryName;
    }

    public readonly struct Classifications
    {
        public readonly List<Category> categories;

        internal Classifications(List<Category> categories)
        {
            this.categories = categories;
        }

        internal Classifications Clone() => new Classifications(categories == null ? null : new List<Category>(categories));
    }

    internal static class Lists
    {
        internal static List<T> Copy<T>(List<T> source) => source == null ? null : new List<T>(source);

        internal static List<NormalizedLandmarks> Copy(List<NormalizedLandmarks> source) =>
            source?.ConvertAll(l => l.Clone());

        internal static List<Classifications> Copy(List<Classifications> source) =>
            source?.ConvertAll(c => c.Clone());
    }
}
