// Stand-in for Unity's UnityEngine.Rendering (Core RP) types (Unity is not on this machine). They hold values; nothing renders.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> _components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet(out T existing))
            {
                throw new InvalidOperationException($"Component {typeof(T)} already exists in the profile");
            }
            // The overrides argument is ignored here, so every parameter keeps overrideState
            // false, while Unity sets all of the new component's overrides to that value.
            T component = CreateInstance<T>();
            component.name = typeof(T).Name;
            _components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in _components)
            {
                if (c is T t)
                {
                    component = t;
                    return true;
                }
            }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public class VolumeParameter<T>
    {
        public VolumeParameter(T value = default)
        {
            this.value = value;
        }

        public T value { get; set; }

        public bool overrideState { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public static class RenderPipeline
    {
        /// <summary>
        /// Here any non-null camera counts as supporting the request, while Unity asks the active
        /// render pipeline whether it handles that request type.
        /// </summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => camera != null;

        // An empty scene: the destination gets the camera's background colour when it clears to one.
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (camera == null || camera.clearFlags != CameraClearFlags.SolidColor)
            {
                return;
            }
            RenderTexture destination = (data as IRenderDestination)?.Destination;
            if (destination != null)
            {
                Array.Fill(destination.Pixels, camera.backgroundColor);
            }
        }

        public class StandardRequest : IRenderDestination
        {
            public RenderTexture destination;

            RenderTexture IRenderDestination.Destination => destination;
        }
    }

    // Lets SubmitRenderRequest find a request's target whatever pipeline made it.
    public interface IRenderDestination
    {
        RenderTexture Destination { get; }
    }

    // As a GPU's, a read-back is done from the frame after its request on (the texture is already in memory here).
    public struct AsyncGPUReadbackRequest
    {
        internal bool Requested;
        internal int RequestFrame;

        public bool done => Requested && Player.FrameCount > RequestFrame;

        public bool hasError { get; internal set; }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src) =>
            new AsyncGPUReadbackRequest { Requested = true, RequestFrame = Player.FrameCount, hasError = src == null };
    }

    public enum GraphicsDeviceType
    {
        Null = 4,
        OpenGLES3 = 11
    }

    [Flags]
    public enum ShaderPropertyFlags
    {
        None = 0,
        HDR = 16
    }

    public enum CompareFunction
    {
        Equal = 3,
        LessEqual = 4,
        NotEqual = 6,
        Always = 8
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0,
        Back = 2
    }

    [Flags]
    public enum ColorWriteMask
    {
        All = 15
    }

    public enum StencilOp
    {
        Keep = 0,
        Zero = 1,
        Replace = 2,
        IncrementWrap = 6,
        DecrementWrap = 7
    }

    public enum ShadowCastingMode
    {
        Off = 0
    }

    public enum LightProbeUsage
    {
        Off = 0
    }

    public enum ReflectionProbeUsage
    {
        Off = 0
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum RenderQueue
    {
        Transparent = 3000
    }
}
