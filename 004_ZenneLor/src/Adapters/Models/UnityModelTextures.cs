using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Models;
using VelvoVo.ZenneLor.Core.Models;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Networking;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Models
{
    /// <summary>
    /// Delivers textures read off the device: each one once, kept until the next item is worn.
    /// </summary>
    public sealed class UnityModelTextures : IModelTextures
    {
        /// <summary>The longest a texture's side is kept being: the rest of it is shrunk away.</summary>
        public const int LongestSide = 2048;

        /// <summary>The thumbnails are kept small; the list never needs a texture's full detail.</summary>
        private const int ThumbnailSide = 128;

        /// <summary>Sides above this are not checked pixel by pixel: the sampling covers the whole of them.</summary>
        private const int AlphaSide = 512;

        /// <summary>Alpha at or above this counts as solid.</summary>
        private const int Solid = 250;
        private readonly ILogger _logger;

        /// <summary>What was read out for each texture, kept while the item is worn.</summary>
        private readonly Dictionary<(ModelTextureDto Texture, bool IsLinear), UnityEngine.Texture> _used
            = new Dictionary<(ModelTextureDto, bool), UnityEngine.Texture>();

        /// <summary>Counts each change of what's worn; a read that lands after one doesn't belong to us any more.</summary>
        private int _visit;

        /// <summary>Delivers textures to a new instance with its reference injected.</summary>
        public UnityModelTextures(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>Draws a texture small, as PNG bytes.</summary>
        public async Task<byte[]> ThumbnailAsync(ModelTextureDto texture)
        {
            bool isUsed = _used.TryGetValue((texture, false), out UnityEngine.Texture used) && used != null;
            // It isn't being worn yet when its library thumbnails come up, and those shouldn't be kept
            if (!isUsed) { used = await TryLoadAsync(texture, false, false); }
            if (used == null) { return null; }

            var (width, height) = SizeWithin(used.width, used.height, ThumbnailSide);
            Texture2D thumbnail = Render(used, width, height, false, TextureFormat.RGB24);

            // What's being worn is released with everything else the item was built of
            if (!isUsed) { UnityEngine.Object.Destroy(used); }

            byte[] bytes = thumbnail.EncodeToPNG();
            UnityEngine.Object.Destroy(thumbnail);
            return bytes;
        }

        /// <summary>Reads out how much of a texture, sampled, is there to be seen.</summary>
        public async Task<ModelAlphaGridDto> AlphaAsync(ModelTextureDto texture)
        {
            if (await TryLoadAsync(texture, true, true) is not Texture2D texture2D) { return null; }

            try
            {
                if (!GraphicsFormatUtility.HasAlphaChannel(texture2D.graphicsFormat)) { return null; }

                var (width, height) = SizeWithin(texture2D.width, texture2D.height, AlphaSide);
                byte[] alpha = new byte[width * height];
                bool isSolid = true;

                // Sampled at the middle of each cell, since the whole of it is what's being asked about
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte value = (byte)Mathf.RoundToInt(texture2D.GetPixel(
                                (x * texture2D.width + texture2D.width / 2) / width,
                                (y * texture2D.height + texture2D.height / 2) / height).a * 255f);

                        alpha[y * width + x] = value;
                        isSolid &= value >= Solid;
                    }
                }

                return isSolid ? null : new ModelAlphaGridDto { Width = width, Height = height, Alpha = alpha };
            }
            finally
            {
                UnityEngine.Object.Destroy(texture2D);
            }
        }

        /// <summary>Puts a texture's pixels into the file for it in the Library.</summary>
        public async Task<byte[]> PackAsync(ModelTextureDto texture)
        {
            try
            {
                byte[] bytes = await BytesOfAsync(texture);
                bool isJpeg = ModelImages.IsJpeg(bytes);
                int width = 0, height = 0;

                // A PNG or JPEG that's small enough is kept as it comes
                if ((isJpeg || ModelImages.IsPng(bytes)) && ModelImages.TryReadSize(bytes, out width, out height)
                    && Math.Max(width, height) <= LongestSide)
                {
                    return bytes;
                }

                UnityEngine.Texture whole = await TryLoadAsync(
                    new ModelTextureDto { Name = texture.Name, Bytes = bytes }, true, false);
                if (whole == null)
                {
                    return null;
                }

                try
                {
                    var (packedWidth, packedHeight) = SizeWithin(whole.width, whole.height, LongestSide);
                    Texture2D kept = Render(whole, packedWidth, packedHeight, true,
                        isJpeg ? TextureFormat.RGB24 : TextureFormat.RGBA32);
                    GraphicsFormat format = kept.graphicsFormat;
                    byte[] pixels = kept.GetRawTextureData();
                    UnityEngine.Object.Destroy(kept);

                    // Encoded off the main thread; a JPEG stays a JPEG, anything else becomes a PNG
                    return await Task.Run(() => isJpeg
                        ? ImageConversion.EncodeArrayToJPG(pixels, format, (uint)packedWidth, (uint)packedHeight, 0, 92)
                        : ImageConversion.EncodeArrayToPNG(pixels, format, (uint)packedWidth, (uint)packedHeight));
                }
                finally
                {
                    UnityEngine.Object.Destroy(whole);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[Models] Texture '{texture.Name}' couldn't be kept: {e.Message}");
                return null;
            }
        }

        // ------------------------------------------------------------
        //  Worn
        // ------------------------------------------------------------

        /// <summary>A texture for wearing; each one is read once and kept while the item is worn.</summary>
        internal async Task<UnityEngine.Texture> UseAsync(ModelTextureDto texture, bool isLinear)
        {
            if (_used.TryGetValue((texture, isLinear), out UnityEngine.Texture used) && used != null) { return used; }

            int visit = _visit;
            UnityEngine.Texture loaded = await TryLoadAsync(texture, isLinear, false);
            if (loaded == null) { return null; }

            // Shrunk once, when it's read off the device
            if (Math.Max(loaded.width, loaded.height) > LongestSide)
            {
                var (width, height) = SizeWithin(loaded.width, loaded.height, LongestSide);
                RenderTexture shrunk = Shrunk(loaded, width, height, isLinear, true);
                UnityEngine.Object.Destroy(loaded);
                loaded = shrunk;
            }

            // What's being worn moved on while it was being read off the device
            if (visit != _visit)
            {
                UnityEngine.Object.Destroy(loaded);
                return null;
            }

            SetUp(loaded);
            _used[(texture, isLinear)] = loaded;
            return loaded;
        }

        /// <summary>Releases the textures kept for the worn model.</summary>
        internal void Release()
        {
            _visit++;

            foreach (UnityEngine.Texture texture in _used.Values)
            {
                UnityEngine.Object.Destroy(texture);
            }

            _used.Clear();
        }

        /// <summary>
        /// A texture kept whole, for the editor, with its mip chain; it's not kept among the worn ones.
        /// </summary>
        internal static async Task<UnityEngine.Texture> LoadKeptAsync(ModelTextureDto texture, bool isLinear)
        {
            UnityEngine.Texture texture2D = await LoadAsync(texture, isLinear, false);
            if (texture2D != null) { SetUp(texture2D); }
            return texture2D;
        }

        /// <summary>Puts a loaded texture the same way down however loaded it was.</summary>
        private static void SetUp(UnityEngine.Texture texture)
        {
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
        }

        // ------------------------------------------------------------
        //  Reads
        // ------------------------------------------------------------

        /// <summary>Loads a texture, from a PNG or JPEG, or a Targa file.</summary>
        private async Task<UnityEngine.Texture> TryLoadAsync(ModelTextureDto texture, bool isLinear, bool isReadable)
        {
            try
            {
                return await LoadAsync(texture, isLinear, isReadable);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[Models] Texture '{texture.Name}' couldn't be read: {e.Message}");
                return null;
            }
        }

        private static async Task<UnityEngine.Texture> LoadAsync(
            ModelTextureDto texture, bool isLinear, bool isReadable)
        {
            // Read through UnityWebRequest, so that an Android path that lives inside the APK
            // ("jar:file://…") comes back too, rather than being thrown past it
            if (texture.Path != null && !texture.Path.EndsWith(".tga", StringComparison.OrdinalIgnoreCase))
            {
                return await LoadFileAsync(texture.Path, isLinear, isReadable);
            }

            byte[] bytes = await BytesOfAsync(texture);

            // PNGs and JPEGs are decoded by the engine itself
            if (ModelImages.IsPng(bytes) || ModelImages.IsJpeg(bytes))
            {
                var picture = new Texture2D(2, 2, TextureFormat.RGBA32, true, isLinear);
                if (ImageConversion.LoadImage(picture, bytes, markNonReadable: !isReadable)) { return picture; }

                UnityEngine.Object.Destroy(picture);
                return null;
            }

            // Anything else is read as a Targa file
            return await LoadTgaAsync(bytes, isLinear, isReadable);
        }

        /// <summary>A texture's bytes, whether it's been read into memory or is still only on the device.</summary>
        private static async Task<byte[]> BytesOfAsync(ModelTextureDto texture)
        {
            return texture.Bytes ?? await Task.Run(() => File.ReadAllBytes(texture.Path));
        }

        /// <summary>Reads a texture off a path, and gives it back when it's done.</summary>
        private static async Task<UnityEngine.Texture> LoadFileAsync(string path, bool isLinear, bool isReadable)
        {
            var flags = DownloadedTextureFlags.MipmapChain;
            if (isReadable) { flags |= DownloadedTextureFlags.Readable; }
            if (isLinear) { flags |= DownloadedTextureFlags.LinearColorSpace; }

            // Handed in as a Uri, so a local path becomes a file URI
            var request = new UnityWebRequest(new Uri(path).AbsoluteUri, UnityWebRequest.kHttpVerbGET);
            try
            {
                // -1 gives the texture its whole chain of mips
                request.downloadHandler = new DownloadHandlerTexture(new DownloadedTextureParams { flags = flags, mipmapCount = -1 });

                var done = new TaskCompletionSource<bool>();
                request.SendWebRequest().completed += _ => done.TrySetResult(true);
                await done.Task;

                return request.result == UnityWebRequest.Result.Success
                    ? DownloadHandlerTexture.GetContent(request)
                    : null;
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>Reads a Targa file off the main thread, and makes a texture of it.</summary>
        private static async Task<UnityEngine.Texture> LoadTgaAsync(byte[] bytes, bool isLinear, bool isReadable)
        {
            var (wasRead, width, height, pixels) = await Task.Run(
                () => (ModelImages.TryReadTga(bytes, out int w, out int h, out byte[] p), w, h, p));

            if (!wasRead) { return null; }

            // With mips, like the other loaded textures
            var picture = new Texture2D(width, height, TextureFormat.RGBA32, true, isLinear);
            picture.SetPixelData(pixels, 0);
            picture.Apply(updateMipmaps: true, makeNoLongerReadable: !isReadable);

            return picture;
        }

        /// <summary>The size of a texture, once shrunk to fit within the given side.</summary>
        private static (int Width, int Height) SizeWithin(int width, int height, int side)
        {
            float fit = Math.Min(1f, (float)side / Math.Max(width, height));
            return (Math.Max(1, Mathf.RoundToInt(width * fit)), Math.Max(1, Mathf.RoundToInt(height * fit)));
        }

        /// <summary>Draws a texture smaller than it is, into something that can be read back.</summary>
        private static RenderTexture Shrunk(
            UnityEngine.Texture source, int width, int height, bool isLinear, bool hasMips)
        {
            var target = new RenderTexture(new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, 0)
            {
                sRGB = !isLinear,
                useMipMap = hasMips,
                autoGenerateMips = hasMips
            });

            source.filterMode = FilterMode.Trilinear;

            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, target);
            RenderTexture.active = previous;

            return target;
        }

        /// <summary>Draws a texture smaller than it is, and reads what's there, back, on the spot.</summary>
        private static Texture2D Render(
            UnityEngine.Texture source, int width, int height, bool isLinear, TextureFormat format)
        {
            RenderTexture target = Shrunk(source, width, height, isLinear, false);

            RenderTexture previous = RenderTexture.active;
            try
            {
                RenderTexture.active = target;
                var pixels = new Texture2D(width, height, format, false, isLinear);
                pixels.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                return pixels;
            }
            finally
            {
                RenderTexture.active = previous;
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
        }
    }
}
