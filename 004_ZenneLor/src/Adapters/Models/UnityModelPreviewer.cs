using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Models;
using VelvoVo.ZenneLor.Core.AssetEditing;
using VelvoVo.ZenneLor.Core.Models;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Models
{
    /// <summary>
    /// Shows a new item where the old one was, and destroys the old one; and
    /// gives, for the screen, a thumbnail of the item being worn.
    /// </summary>
    public sealed class UnityModelPreviewer : IModelPreviewer
    {
        /// <summary>The size, in pixels, of the picture that represents an item.</summary>
        private const int IconSize = 512;

        /// <summary>The size, in pixels, of the picture an item is drawn as, before it's cut out.</summary>
        private const int IconRenderSize = 1024;

        /// <summary>The layer the item is drawn on to be photographed, so that nothing can be behind it.</summary>
        private const int IconLayer = 30;
        private readonly SlotAnchors _anchors;
        private readonly UnityModelBuilder _builder;
        private readonly UnityModelTextures _textures;
        private readonly ILogger _logger;

        /// <summary>The item being shown.</summary>
        private BuiltModel _shown;

        /// <summary>The slot the shown item is being worn into.</summary>
        private string _slotKey;

        /// <summary>
        /// Counts each clearing of what's being worn; showing one can wait on the file for longer than
        /// that, and an earlier one must not bring itself back afterwards.
        /// </summary>
        private int _visit;

        /// <summary>A new previewer with its references injected.</summary>
        public UnityModelPreviewer(
            SlotAnchors anchors, UnityModelBuilder builder, UnityModelTextures textures, ILogger logger)
        {
            _anchors = anchors;
            _builder = builder;
            _textures = textures;
            _logger = logger;
        }

        /// <summary>Puts an item into a slot's own anchor, once its file has been read.</summary>
        public async Task<Result<bool>> ShowAsync(string slotKey, ModelDto item)
        {
            Transform anchor = _anchors != null ? _anchors.GetAnchor(slotKey) : null;
            if (anchor == null) { return Result<bool>.Fail($"No scene anchor configured for slot '{slotKey}'."); }

            int visit = _visit;
            Result<BuiltModel> built = await _builder.BuildAsync(item, anchor, _textures);

            // What's being worn moved on while it was being read off the device, so this one is put
            // away instead of looking for a place to show itself
            if (visit != _visit)
            {
                if (built.IsSuccess) { built.Value.Destroy(); }
                return Result<bool>.Ok(false);
            }

            if (!built.IsSuccess) { return Result<bool>.Fail(built.Error); }

            UnityGearMounter.ApplyCaptureLayer(slotKey, built.Value.Host);

            _shown?.Destroy();
            _shown = built.Value;
            _slotKey = slotKey;
            _shown.Host.SetActive(true);
            return Result<bool>.Ok(true);
        }

        /// <summary>Takes what's being worn down.</summary>
        public void Clear()
        {
            _visit++;
            _shown?.Destroy();
            _shown = null;
            _textures.Release();
        }

        /// <summary>
        /// Draws the worn item on the spot in the world it's being worn on, square and cut out, so the
        /// thumbnail has a good look at it: a camera placed square on to it, on a layer of its own;
        /// it's photographed twice, against two grounds, so that what isn't opaque can be cut out.
        /// </summary>
        public byte[] RenderIcon()
        {
            if (_shown == null || _shown.Host == null) { return null; }

            // The item goes back to its own layer once the picture's been taken
            int ownLayer = _shown.Host.layer;
            GameObject photographer = null;

            try
            {
                SetLayer(_shown.Host, IconLayer);
                photographer = new GameObject("Icon Camera");

                Camera camera = PlaceCamera(photographer);
                if (camera == null) { return null; }

                byte[] onBlack = Render(camera, Color.black);
                byte[] onWhite = onBlack != null ? Render(camera, Color.white) : null;

                byte[] square = onWhite != null
                    ? Thumbnails.Compose(onBlack, onWhite, IconRenderSize, IconRenderSize, IconSize)
                    : null;

                return square != null ? EncodePng(square) : null;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[Models] No picture made of the item: {e.Message}");
                return null;
            }
            finally
            {
                SetLayer(_shown.Host, ownLayer);
                if (photographer != null) { UnityEngine.Object.Destroy(photographer); }
            }
        }

        /// <summary>Sets the layer of an object and all of its children.</summary>
        private static void SetLayer(GameObject host, int layer)
        {
            foreach (Transform piece in host.GetComponentsInChildren<Transform>(true))
            {
                piece.gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Puts the camera so that it's looking at the item square on: down its own z-axis, straight
        /// through the middle of its bounds, from the back for an item worn turned in and from the
        /// front otherwise. Orthographic, so the thumbnail isn't marred by one end of the item being
        /// nearer the camera than the other.
        /// </summary>
        private Camera PlaceCamera(GameObject photographer)
        {
            Renderer[] pieces = _shown.Host.GetComponentsInChildren<Renderer>();
            if (pieces.Length == 0) { return null; }

            Bounds bounds = pieces[0].bounds;
            foreach (Renderer piece in pieces)
            {
                bounds.Encapsulate(piece.bounds);
            }

            float radius = bounds.extents.magnitude;
            if (radius <= 0f || float.IsNaN(radius) || float.IsInfinity(radius)) { return null; }

            Transform item = _shown.Host.transform;

            // Down the item's own depth either way, and with its own up, so it comes out square,
            // from whichever side it was made for
            Vector3 side = item.TransformVector(ModelItems.IsTurnedIn(_slotKey) ? Vector3.back : Vector3.forward)
                .normalized;
            photographer.transform.SetPositionAndRotation(bounds.center + side * (radius * 2f),
                Quaternion.LookRotation(-side, item.up));

            Camera camera = photographer.AddComponent<Camera>();
            camera.enabled = false;
            camera.orthographic = true;

            // The item drawn edge to edge
            camera.orthographicSize = radius * 1.02f;
            camera.aspect = 1f;
            camera.nearClipPlane = radius * 0.5f;
            camera.farClipPlane = radius * 3.5f;

            camera.cullingMask = 1 << IconLayer;
            camera.clearFlags = CameraClearFlags.SolidColor;

            // A bare picture, straight out of the camera
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.renderShadows = false;

            return camera;
        }

        /// <summary>
        /// One render, against one ground, straight out of the camera into a target of our own, without
        /// going through the screen, and read back into memory.
        /// </summary>
        private static byte[] Render(Camera camera, Color background)
        {
            RenderTexture target = RenderTexture.GetTemporary(new RenderTextureDescriptor(
                IconRenderSize, IconRenderSize, RenderTextureFormat.ARGB32, 24) { sRGB = true });
            RenderPipeline.StandardRequest request = new RenderPipeline.StandardRequest { destination = target };

            RenderTexture previous = RenderTexture.active;
            Texture2D pixels = null;

            try
            {
                if (!RenderPipeline.SupportsRenderRequest(camera, request)) { return null; }

                camera.backgroundColor = background;
                RenderPipeline.SubmitRenderRequest(camera, request);

                RenderTexture.active = target;
                pixels = new Texture2D(IconRenderSize, IconRenderSize, TextureFormat.RGBA32, false);
                pixels.ReadPixels(new Rect(0f, 0f, IconRenderSize, IconRenderSize), 0, 0, false);

                return pixels.GetRawTextureData();
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);

                if (pixels != null) { UnityEngine.Object.Destroy(pixels); }
            }
        }

        /// <summary>Puts the picture's pixels into PNG bytes.</summary>
        private static byte[] EncodePng(byte[] pixels)
        {
            Texture2D picture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            try
            {
                picture.SetPixelData(pixels, 0);
                return picture.EncodeToPNG();
            }
            finally
            {
                UnityEngine.Object.Destroy(picture);
            }
        }
    }
}
