// Stand-in for the MediaPipe Unity plugin's Mediapipe.Unity.Experimental.TextureFramePool and TextureFrame
// (MediaPipe is not on this machine): reusable RGBA frames a source texture is copied into and images are built from.
// There is no GPU here: the "GPU" read and image are the CPU ones.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Mediapipe.Unity.Experimental
{
    public sealed class TextureFramePool : IDisposable
    {
        private readonly int _width;
        private readonly int _height;
        private readonly TextureFormat _format;
        private readonly int _poolSize;
        private readonly Stack<TextureFrame> _free = new Stack<TextureFrame>();
        private readonly List<TextureFrame> _all = new List<TextureFrame>();

        public TextureFramePool(int width, int height, TextureFormat format = TextureFormat.RGBA32, int poolSize = 10)
        {
            _width = width;
            _height = height;
            _format = format;
            _poolSize = poolSize;
        }

        // False when every frame of the pool is in use.
        public bool TryGetTextureFrame(out TextureFrame outFrame)
        {
            lock (_free)
            {
                if (_free.Count > 0)
                {
                    outFrame = _free.Pop();
                    return true;
                }
                if (_all.Count < _poolSize)
                {
                    outFrame = new TextureFrame(this, new Texture2D(_width, _height, _format, false));
                    _all.Add(outFrame);
                    return true;
                }
            }
            outFrame = null;
            return false;
        }

        internal void Return(TextureFrame frame)
        {
            lock (_free)
            {
                if (_all.Contains(frame) && !_free.Contains(frame))
                {
                    _free.Push(frame);
                }
            }
        }

        public void Dispose()
        {
            lock (_free)
            {
                foreach (TextureFrame frame in _all)
                {
                    UnityEngine.Object.Destroy(frame.Texture);
                }
                _all.Clear();
                _free.Clear();
            }
        }
    }

    public sealed class TextureFrame
    {
        private readonly TextureFramePool _pool;

        internal TextureFrame(TextureFramePool pool, Texture2D texture)
        {
            _pool = pool;
            Texture = texture;
        }

        internal Texture2D Texture { get; }

        public void ReadTextureOnGPU(Texture src, bool flipHorizontally, bool flipVertically)
        {
            Read(src, flipHorizontally, flipVertically);
        }

        // The copy is done at once, so the request is already done.
        public AsyncGPUReadbackRequest ReadTextureAsync(Texture src, bool flipHorizontally, bool flipVertically)
        {
            Read(src, flipHorizontally, flipVertically);
            return AsyncGPUReadback.Request(Texture);
        }

        // Raw rows are bottom-up, so a frame read flipped vertically gives MediaPipe's top-down image.
        public Image BuildCPUImage() => new Image(ImageFormat.Srgba, Texture.width, Texture.height, Texture.GetRawTextureData());

        public Image BuildGPUImage(GlContext glContext) => BuildCPUImage();

        public Color32[] GetPixels32()
        {
            byte[] raw = Texture.GetRawTextureData();
            var pixels = new Color32[Texture.width * Texture.height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
            }
            return pixels;
        }

        // Gives the frame back to its pool.
        public void Release()
        {
            _pool.Return(this);
        }

        // The source is scaled to the frame and mirrored as asked.
        private void Read(Texture src, bool flipHorizontally, bool flipVertically)
        {
            RenderTexture scratch = RenderTexture.GetTemporary(Texture.width, Texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, scratch,
                new Vector2(flipHorizontally ? -1f : 1f, flipVertically ? -1f : 1f),
                new Vector2(flipHorizontally ? 1f : 0f, flipVertically ? 1f : 0f));
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = scratch;
            Texture.ReadPixels(new Rect(0, 0, Texture.width, Texture.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(scratch);
        }
    }
}
