// Stand-in for Unity's URP types in UnityEngine.Rendering.Universal (Unity is not on this machine). Overrides hold values only.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color>(Color.white);
        /// <summary>
        /// Any float is accepted here, while Unity's URP overrides use clamped parameter types;
        /// contrast, for example, is limited to -100 through 100.
        /// </summary>
        public VolumeParameter<float> contrast = new VolumeParameter<float>();
        public VolumeParameter<float> postExposure = new VolumeParameter<float>();
        public VolumeParameter<float> saturation = new VolumeParameter<float>();
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> threshold = new VolumeParameter<float>(0.9f);
        public VolumeParameter<Color> tint = new VolumeParameter<Color>(Color.white);
        public VolumeParameter<float> scatter = new VolumeParameter<float>(0.7f);
        public VolumeParameter<float> dirtIntensity = new VolumeParameter<float>();
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> smoothness = new VolumeParameter<float>(0.2f);
        public VolumeParameter<bool> rounded = new VolumeParameter<bool>();
        public VolumeParameter<Color> color = new VolumeParameter<Color>(Color.black);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>();
    }

    public enum TonemappingMode
    {
        None = 0,
        Neutral = 1
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<Vector2> center = new VolumeParameter<Vector2>(new Vector2(0.5f, 0.5f));
        public VolumeParameter<float> scale = new VolumeParameter<float>(1f);
        public VolumeParameter<float> xMultiplier = new VolumeParameter<float>(1f);
        public VolumeParameter<float> yMultiplier = new VolumeParameter<float>(1f);
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<float> focalLength = new VolumeParameter<float>(50f);
    }

    public static class UniversalRenderPipeline
    {
        public class SingleCameraRequest : IRenderDestination
        {
            public RenderTexture destination;

            RenderTexture IRenderDestination.Destination => destination;
        }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }

        public bool renderShadows { get; set; } = true;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
