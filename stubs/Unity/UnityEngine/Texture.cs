// Stand-in for Unity's UnityEngine.Texture, Texture2D and ImageConversion (Unity is not on this machine).
// Pixels are kept on the CPU in the texture's format, rows bottom-up as in Unity; codecs are StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only the first mip level ever exists here: every mipChain argument is dropped, and
    /// filterMode, wrapMode and anisoLevel are stored but never change a read. In Unity these
    /// settings drive sampling and mip generation.
    /// </summary>
    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }

        public int anisoLevel { get; set; } = 1;

        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;

        public bool isDataSRGB => GraphicsFormatUtility.IsSRGBFormat(graphicsFormat);

        // No GPU here: there is no native texture.
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;

        // One pixel, (0,0) at the bottom left; used by Blit and ReadPixels.
        internal virtual Color ReadTexel(int x, int y) => Color.clear;

        internal Color Sample(float u, float v)
        {
            if (width <= 0 || height <= 0)
            {
                return Color.clear;
            }
            float fx = Mathf.Clamp(u * width - 0.5f, 0f, width - 1);
            float fy = Mathf.Clamp(v * height - 0.5f, 0f, height - 1);
            int x0 = (int)fx, y0 = (int)fy;
            int x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.Lerp(ReadTexel(x0, y0), ReadTexel(x1, y0), tx);
            Color top = Color.Lerp(ReadTexel(x0, y1), ReadTexel(x1, y1), tx);
            return Color.Lerp(bottom, top, ty);
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_black;
        private readonly bool _linear;
        private byte[] _data;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _linear = linear;
            Resize(width, height, textureFormat);
        }

        internal TextureFormat format { get; private set; }

        public static Texture2D blackTexture
        {
            get
            {
                if (s_black == null)
                {
                    s_black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityBlack" };
                    var black = new Color32[16];
                    Array.Fill(black, new Color32(0, 0, 0, 255));
                    s_black.SetPixels32(black);
                }
                return s_black;
            }
        }

        public override GraphicsFormat graphicsFormat => ToGraphicsFormat(format, _linear);

        internal static int BytesPerPixel(TextureFormat f) => f == TextureFormat.R8 ? 1 : f == TextureFormat.RGB24 ? 3 : 4;

        internal static GraphicsFormat ToGraphicsFormat(TextureFormat f, bool linear)
        {
            switch (f)
            {
                case TextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case TextureFormat.RGB24: return linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                default: return linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            }
        }

        internal void Resize(int w, int h, TextureFormat f)
        {
            width = w;
            height = h;
            format = f;
            _data = new byte[w * h * BytesPerPixel(f)];
        }

        /// <summary>
        /// This does nothing in the stub. Unity uploads the pixels to the GPU, rebuilds mipmaps
        /// and, when makeNoLongerReadable is true, frees the CPU copy; here the pixels stay
        /// readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < width * height && i < colors.Length; i++)
            {
                Write(i, colors[i]);
            }
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < width * height && i < colors.Length; i++)
            {
                Write(i, colors[i]);
            }
        }

        /// <summary>
        /// mipLevel is ignored here, and the copy is silently cut to the shorter array. Unity
        /// writes to the given mip level and throws when the array is too short for it.
        /// </summary>
        public void SetPixelData(byte[] data, int mipLevel)
        {
            Buffer.BlockCopy(data, 0, _data, 0, Math.Min(data.Length, _data.Length));
        }

        /// <summary>
        /// This holds only mip level 0, where Unity returns every mip level of a texture made with
        /// a mip chain.
        /// </summary>
        public byte[] GetRawTextureData() => (byte[])_data.Clone();

        /// <summary>
        /// Out-of-range coordinates are always clamped here; Unity clamps or repeats them according
        /// to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => ReadTexel(Math.Clamp(x, 0, width - 1), Math.Clamp(y, 0, height - 1));

        // Copies from RenderTexture.active (nothing is drawn on screen here, so no active target gives black).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height)
                    {
                        continue;
                    }
                    Color c = from != null ? from.ReadTexel((int)source.x + x, (int)source.y + y) : Color.black;
                    Write(ty * width + tx, c);
                }
            }
        }

        internal override Color ReadTexel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return Color.clear;
            }
            int bpp = BytesPerPixel(format);
            int i = (y * width + x) * bpp;
            switch (format)
            {
                case TextureFormat.R8: return new Color(_data[i] / 255f, 0f, 0f, 1f);
                case TextureFormat.RGB24: return new Color32(_data[i], _data[i + 1], _data[i + 2], 255);
                default: return new Color32(_data[i], _data[i + 1], _data[i + 2], _data[i + 3]);
            }
        }

        private void Write(int pixel, Color32 c)
        {
            int bpp = BytesPerPixel(format);
            int i = pixel * bpp;
            _data[i] = c.r;
            if (bpp >= 3)
            {
                _data[i + 1] = c.g;
                _data[i + 2] = c.b;
            }
            if (bpp == 4)
            {
                _data[i + 3] = c.a;
            }
        }

        internal void SetDecoded(int w, int h, byte[] rgbaTopDown)
        {
            TextureFormat f = format == TextureFormat.RGB24 || format == TextureFormat.R8 ? format : TextureFormat.RGBA32;
            Resize(w, h, f);
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4)
                {
                    Write(y * w + x, new Color32(rgbaTopDown[src], rgbaTopDown[src + 1], rgbaTopDown[src + 2], rgbaTopDown[src + 3]));
                }
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, so the texture stays readable; in Unity, true frees the CPU
        /// copy.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            try
            {
                ImageResult image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.SetDecoded(image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static byte[] EncodeToPNG(this Texture2D tex) =>
            EncodeArrayToPNG(tex.GetRawTextureData(), tex.graphicsFormat, (uint)tex.width, (uint)tex.height);

        /// <summary>
        /// rowBytes is ignored and rows are read as tightly packed; Unity uses it as the source row
        /// stride.
        /// </summary>
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0) =>
            Encode(array, format, (int)width, (int)height, -1);

        public static byte[] EncodeArrayToJPG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75) =>
            Encode(array, format, (int)width, (int)height, Math.Clamp(quality, 1, 100));

        // Raw rows are bottom-up; image files are top-down. quality < 0 means PNG.
        private static byte[] Encode(byte[] array, GraphicsFormat format, int width, int height, int quality)
        {
            int bpp = GraphicsFormatUtility.BytesPerPixel(format);
            var comps = bpp == 1 ? StbImageWriteSharp.ColorComponents.Grey
                : bpp == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue
                : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha;
            int row = width * bpp;
            var flipped = new byte[row * height];
            for (int y = 0; y < height; y++)
            {
                Buffer.BlockCopy(array, (height - 1 - y) * row, flipped, y * row, row);
            }
            using var stream = new MemoryStream();
            var writer = new ImageWriter();
            if (quality < 0)
            {
                writer.WritePng(flipped, width, height, comps, stream);
            }
            else
            {
                writer.WriteJpg(flipped, width, height, comps, stream, quality);
            }
            return stream.ToArray();
        }
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        R8 = 63
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }
}
