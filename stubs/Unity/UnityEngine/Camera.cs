// Stand-in for Unity's UnityEngine.Camera, Light, LayerMask, QualitySettings, SystemInfo and WebCamTexture (Unity is not on this machine).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float aspect { get; set; } = 16f / 9f;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public int cullingMask { get; set; } = -1;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public sealed class Light : Behaviour
    {
        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public int cullingMask { get; set; } = -1;
    }

    // Layer names are project settings; a name not built in gets the next free user layer on first use.
    public struct LayerMask
    {
        private static readonly List<string> s_layers = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", ""
        };

        /// <summary>
        /// Unity returns -1 for any name not defined in the project settings. Here -1 comes only
        /// for null or empty names, or for a new name once all 32 slots are taken. The first
        /// unknown name gets index 8, the next one 9, and so on.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            lock (s_layers)
            {
                int index = s_layers.IndexOf(layerName);
                if (index < 0 && s_layers.Count < 32)
                {
                    s_layers.Add(layerName);
                    index = s_layers.Count - 1;
                }
                return index;
            }
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed at Linear here; Unity returns the colour space chosen in the project's player
        /// settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1
    }

    // No GPU on this machine.
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;

        public static bool supportsComputeShaders => false;
    }

    // The cameras are the names in the setting ZENNELOR_WEBCAMS (comma-separated; default one camera "Camera 0").
    // No camera is on this machine: a playing webcam texture has the requested size and shows black.
    public sealed class WebCamTexture : Texture
    {
        private readonly int _requestedWidth;
        private readonly int _requestedHeight;

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight)
        {
            _requestedWidth = requestedWidth;
            _requestedHeight = requestedHeight;
        }

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            width = _requestedWidth;
            height = _requestedHeight;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        internal override Color ReadTexel(int x, int y) => Color.black;

        public static WebCamDevice[] devices
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("ZENNELOR_WEBCAMS");
                string[] names = string.IsNullOrWhiteSpace(setting)
                    ? new[] { "Camera 0" }
                    : setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return Array.ConvertAll(names, n => new WebCamDevice(n));
            }
        }
    }

    public readonly struct WebCamDevice
    {
        internal WebCamDevice(string name) => this.name = name;

        public string name { get; }
    }
}
