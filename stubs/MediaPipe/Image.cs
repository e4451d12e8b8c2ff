// Stand-in for the MediaPipe Unity plugin's Mediapipe.Image and GlContext (MediaPipe is not on this machine).
// An image keeps its pixels on the CPU, rows top-down as in MediaPipe.
using System;

namespace Mediapipe
{
    public enum ImageFormat
    {
        Srgba,
        Gray8,
        Vec32F1
    }

    public class Image : IDisposable
    {
        private readonly int _width;
        private readonly int _height;
        private readonly Mediapipe.ImageFormat _format;

        // One of the two holds the pixels: bytes for Srgba and Gray8, floats for Vec32F1.
        internal byte[] Bytes;
        internal float[] Floats;

        internal Image(Mediapipe.ImageFormat format, int width, int height, byte[] bytes)
        {
            _format = format;
            _width = width;
            _height = height;
            Bytes = bytes;
        }

        internal Image(int width, int height, float[] floats)
        {
            _format = Mediapipe.ImageFormat.Vec32F1;
            _width = width;
            _height = height;
            Floats = floats;
        }

        internal bool IsDisposed => Bytes == null && Floats == null;

        internal int Channels => _format == Mediapipe.ImageFormat.Srgba ? 4 : 1;

        public int Width() => _width;

        public int Height() => _height;

        public Mediapipe.ImageFormat ImageFormat() => _format;

        public void Dispose()
        {
            Bytes = null;
            Floats = null;
        }
    }

    // No GPU here: a context holds nothing.
    public sealed class GlContext : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class GpuResources
    {
    }
}
