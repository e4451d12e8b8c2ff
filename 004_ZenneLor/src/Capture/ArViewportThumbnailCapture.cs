using VelvoVo.ZenneLor.Contracts.Capture;
using VelvoVo.ZenneLor.Contracts.Slots;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace VelvoVo.ZenneLor.Runtime.Capture
{
    /// <summary>
    /// Implements the engine-owned thumbnail contract by rendering the showroom's
    /// LIVE presentation into a square PNG, center-cropped to square (aspect-fill).
    ///
    /// When the scope includes the camera feed (<see cref="SlotAspect.PostFX"/>)
    /// the viewport texture is cropped as it is. Any other scope is a layer-masked
    /// request render into a scratch texture — never a lasting change of the
    /// camera's own <c>cullingMask</c>.
    /// </summary>
    public sealed class ArViewportThumbnailCapture : IThumbnailCapture
    {
        private readonly Func<RenderTexture> _sourceProvider;
        private readonly Camera _camera;

        /// <param name="sourceProvider">The viewport's <c>CurrentCaptureTexture</c> —
        /// read live per capture so a freshly-started feed is picked up.</param>
        /// <param name="camera">The AR camera whose render the scoping mask filters.
        /// Without one (or without a render path supporting the request), every
        /// capture falls back to the plain aspect-fill crop.</param>
        public ArViewportThumbnailCapture(Func<RenderTexture> sourceProvider, Camera camera)
        {
            _sourceProvider = sourceProvider;
            _camera = camera;
        }

        public byte[] CapturePng(int width = 512, int height = 512, SlotAspect scope = SlotAspect.All)
        {
            var source = _sourceProvider?.Invoke();
            if (source == null) return null;

            if (_camera == null || SlotRegistry.ComponentsOf(scope).Contains(SlotAspect.PostFX))
                return AspectFillCrop.RenderPng(source, width, height, TextureFormat.RGB24);

            // Scoped capture: render the scoping mask into a scratch texture
            // (its own request — independent of the camera's main output), then
            // read from THAT. The camera's mask, clear flags and post-processing
            // are restored afterwards.
            var scoped = RenderTexture.GetTemporary(source.descriptor);
            try
            {
                if (!RenderScoped(scoped, scope))
                    return AspectFillCrop.RenderPng(source, width, height, TextureFormat.RGB24); // feature missing → plain crop
                return AspectFillCrop.RenderPng(scoped, width, height, TextureFormat.RGB24);
            }
            finally
            {
                RenderTexture.ReleaseTemporary(scoped);
            }
        }

        /// <summary>
        /// One layer-masked request render into <paramref name="target"/>, with
        /// post-processing disabled and a pure black clear. Returns false when the
        /// active render path can't take the request.
        /// </summary>
        private bool RenderScoped(RenderTexture target, SlotAspect scope)
        {
            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = target };
            if (!RenderPipeline.SupportsRenderRequest(_camera, request))
                return false;

            var additional = _camera.GetUniversalAdditionalCameraData();
            int prevCulling = _camera.cullingMask;
            var prevClear = _camera.clearFlags;
            var prevColor = _camera.backgroundColor;
            bool prevPost = additional.renderPostProcessing;
            try
            {
                // Scoping and clear flags are decided HERE, per shot: all family
                // layers off, then the scope's own layers on.
                _camera.cullingMask = (prevCulling & ~CaptureLayers.AllMask) | CaptureLayers.MaskFor(scope);
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = Color.black;
                additional.renderPostProcessing = false;
                RenderPipeline.SubmitRenderRequest(_camera, request);
                return true;
            }
            finally
            {
                _camera.cullingMask = prevCulling;
                _camera.clearFlags = prevClear;
                _camera.backgroundColor = prevColor;
                additional.renderPostProcessing = prevPost;
            }
        }
    }

    /// <summary>Center-cropped aspect-fill render of any texture into a PNG.</summary>
    internal static class AspectFillCrop
    {
        /// <summary>
        /// GPU Blit with a centered rect — aspect-fill cover-crop — into an
        /// ARGB32 temporary, read back into a texture of <paramref name="format"/>
        /// and encoded as PNG.
        /// </summary>
        public static byte[] RenderPng(UnityEngine.Texture source, int width, int height, TextureFormat format)
        {
            var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            try
            {
                var layout = UvRect(source.width, source.height, width, height);
                Graphics.Blit(source, target, layout.scale, layout.offset);

                RenderTexture.active = target;
                var readback = new Texture2D(width, height, format, false);
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                byte[] bytes = readback.EncodeToPNG();
                UnityEngine.Object.Destroy(readback);
                return bytes;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Scale/offset of the part of the source that lands in the frame:
        /// a centered band matching the target aspect; equal aspects or unknown
        /// sizes fall back to blit-everything.
        /// </summary>
        private static (UnityEngine.Vector2 scale, UnityEngine.Vector2 offset) UvRect(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
        {
            if (sourceWidth <= 0 || sourceHeight <= 0 || targetWidth <= 0 || targetHeight <= 0)
                return (UnityEngine.Vector2.one, UnityEngine.Vector2.zero);

            float sourceAspect = (float)sourceWidth / sourceHeight;
            float targetAspect = (float)targetWidth / targetHeight;
            if (UnityEngine.Mathf.Approximately(sourceAspect, targetAspect))
                return (UnityEngine.Vector2.one, UnityEngine.Vector2.zero);

            if (sourceAspect > targetAspect)
            {
                // Wider source → centered horizontal part.
                float inset = targetAspect / sourceAspect;
                return (new UnityEngine.Vector2(inset, 1f), new UnityEngine.Vector2((1f - inset) / 2f, 0f));
            }
            else
            {
                // Taller source → centered vertical part.
                float inset = sourceAspect / targetAspect;
                return (new UnityEngine.Vector2(1f, inset), new UnityEngine.Vector2(0f, (1f - inset) / 2f));
            }
        }
    }
}
