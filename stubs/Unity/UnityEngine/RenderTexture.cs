// Stand-in for Unity's UnityEngine.RenderTexture, Graphics.Blit and Graphics.CopyTexture (Unity is not on this machine).
// A render texture keeps CPU pixels so Blit (a bilinear copy; materials are not run) and ReadPixels give real pictures.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Pixels builds the pixel array on first use and Release empties it, so a texture drawn to
    /// after Release starts clear.
    /// </summary>
    public class RenderTexture : Texture
    {
        private readonly bool _sRGB;
        private readonly int _depth;
        private readonly RenderTextureFormat _format;
        private Color[] _pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, format, depth) { sRGB = readWrite != RenderTextureReadWrite.Linear })
        {
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            width = desc.width;
            height = desc.height;
            _sRGB = desc.sRGB;
            _depth = desc.depthBufferBits;
            _format = desc.colorFormat;
            useMipMap = desc.useMipMap;
            autoGenerateMips = desc.autoGenerateMips;
        }

        public static RenderTexture active { get; set; }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; }

        public RenderTextureDescriptor descriptor =>
            new RenderTextureDescriptor(width, height, _format, _depth) { sRGB = _sRGB, useMipMap = useMipMap, autoGenerateMips = autoGenerateMips };

        /// <summary>
        /// Unity reuses pooled textures here, but each call in this stub makes a new one, and
        /// ReleaseTemporary only drops its pixels.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(new RenderTextureDescriptor(width, height, format, depthBuffer) { sRGB = true });

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format) =>
            new RenderTexture(new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, depthBuffer) { sRGB = GraphicsFormatUtility.IsSRGBFormat(format) });

        public static void ReleaseTemporary(RenderTexture temp)
        {
            temp?.Release();
        }

        /// <summary>
        /// Unity creates the GPU texture here; this stub allocates nothing and always returns true.
        /// </summary>
        public bool Create() => true;

        public void Release()
        {
            _pixels = null;
        }

        internal Color[] Pixels => _pixels ??= new Color[Math.Max(0, width * height)];

        internal override Color ReadTexel(int x, int y) =>
            x < 0 || y < 0 || x >= width || y >= height ? Color.clear : Pixels[y * width + x];
    }

    public sealed class CustomRenderTexture : RenderTexture
    {
        private CustomRenderTexture()
            : base(new RenderTextureDescriptor(1, 1, RenderTextureFormat.ARGB32, 0))
        {
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            sRGB = false;
            useMipMap = false;
            autoGenerateMips = true;
        }

        internal int width { get; set; }

        internal int height { get; set; }

        internal RenderTextureFormat colorFormat { get; set; }

        internal int depthBufferBits { get; set; }

        public bool sRGB { get; set; }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    /// <summary>
    /// Unity also has Default; this stub lacks it and treats any value but Linear as sRGB.
    /// </summary>
    public enum RenderTextureReadWrite
    {
        Linear = 1,
        sRGB = 2
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // dest uv = source uv * scale + offset, sampled bilinearly; the picture lands in dest (or nowhere when dest is null: the screen).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null || source == null)
            {
                return;
            }
            RenderTexture.active = dest;
            Color[] pixels = dest.Pixels;
            for (int y = 0; y < dest.height; y++)
            {
                float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    pixels[y * dest.width + x] = source.Sample(u, v);
                }
            }
        }

        // A whole render texture into a Texture2D of its size.
        public static void CopyTexture(Texture src, Texture dst)
        {
            // Any other pair of textures does nothing in this stub, where Unity copies those too.
            if (src is RenderTexture from && dst is Texture2D to)
            {
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = from;
                to.ReadPixels(new Rect(0, 0, from.width, from.height), 0, 0);
                RenderTexture.active = previous;
            }
        }
    }
}
