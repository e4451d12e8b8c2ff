// Stand-in for Unity's UnityEngine.Material, Shader, ComputeShader, GraphicsBuffer and Graphics.RenderMesh (Unity is not on this machine).
// Materials and shaders hold the values set on them; nothing is drawn or dispatched.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly Dictionary<string, bool> _passes = new Dictionary<string, bool>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<int, object>(source._values);
            _tags = new Dictionary<string, string>(source._tags);
            _passes = new Dictionary<string, bool>(source._passes);
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = -1;

        // URP marks _BaseColor / _BaseMap as the main colour and texture.
        public Color color
        {
            get => GetColor("_BaseColor");
            set => SetColor("_BaseColor", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_BaseMap");
            set => SetTexture("_BaseMap", value);
        }

        /// <summary>
        /// True only after a value has been stored under this name on the material, unlike Unity,
        /// which tells whether the shader declares the property whether or not it was ever set.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => _values[nameID] = value;

        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);

        public void SetInt(int nameID, int value) => _values[nameID] = (float)value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => _values[nameID] = value;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => _values[nameID] = new TextureSlot { Texture = value };

        public void SetBuffer(string name, GraphicsBuffer value) => SetBuffer(Shader.PropertyToID(name), value);

        public void SetBuffer(int nameID, GraphicsBuffer value) => _values[nameID] = value;

        public void SetTextureOffset(int nameID, Vector2 value) => Slot(nameID).Offset = value;

        public void SetTextureScale(int nameID, Vector2 value) => Slot(nameID).Scale = value;

        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;

        public void SetShaderPassEnabled(string passName, bool enabled) => _passes[passName] = enabled;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out object v) && v is Color c ? c : Color.clear;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public Texture GetTexture(int nameID) => _values.TryGetValue(nameID, out object v) && v is TextureSlot s ? s.Texture : null;

        /// <summary>
        /// Lists only texture properties that were set by SetTexture, SetTextureOffset or
        /// SetTextureScale, in dictionary order, while Unity lists every texture property the
        /// shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            foreach (KeyValuePair<int, object> kv in _values)
            {
                if (kv.Value is TextureSlot)
                {
                    names.Add(Shader.IdToName(kv.Key));
                }
            }
            return names.ToArray();
        }

        private TextureSlot Slot(int id)
        {
            if (!(_values.TryGetValue(id, out object v) && v is TextureSlot slot))
            {
                slot = new TextureSlot();
                _values[id] = slot;
            }
            return slot;
        }

        private sealed class TextureSlot
        {
            public Texture Texture;
            public Vector2 Offset;
            public Vector2 Scale = Vector2.one;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_names = new List<string>();
        private static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();

        private Shader(string name)
        {
            this.name = name;
        }

        // No shader files here: a shader is known by its name only.
        public static Shader Find(string name) => new Shader(name);

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_names.Count;
                    s_names.Add(name);
                    s_ids[name] = id;
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_ids)
            {
                return id >= 0 && id < s_names.Count ? s_names[id] : "";
            }
        }

        public static void SetGlobalFloat(int nameID, float value) => s_globals[nameID] = value;

        public static void SetGlobalInt(int nameID, int value) => s_globals[nameID] = (float)value;

        public static void SetGlobalTexture(int nameID, Texture value) => s_globals[nameID] = value;

        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_globals[nameID] = values.Clone();

        // The shader's property table is not known here: no property is found.
        public int FindPropertyIndex(string propertyName) => -1;

        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => ShaderPropertyFlags.None;
    }

    public sealed class ShaderVariantCollection : Object
    {
        /// <summary>
        /// Does nothing here, while Unity compiles the collection's shader variants.
        /// </summary>
        public void WarmUp()
        {
        }
    }

    public sealed class ComputeShader : Object
    {
        private readonly List<string> _kernels = new List<string>();
        private readonly Dictionary<(int, int), object> _values = new Dictionary<(int, int), object>();

        /// <summary>
        /// An unknown name is added and gets the next index, so every name is found, unlike Unity,
        /// which throws an ArgumentException for a kernel the shader does not have.
        /// </summary>
        public int FindKernel(string name)
        {
            int index = _kernels.IndexOf(name);
            if (index < 0)
            {
                _kernels.Add(name);
                index = _kernels.Count - 1;
            }
            return index;
        }

        public void SetInt(int nameID, int val) => _values[(-1, nameID)] = val;

        public void SetTexture(int kernelIndex, int nameID, Texture texture) => _values[(kernelIndex, nameID)] = texture;

        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => _values[(kernelIndex, nameID)] = buffer;

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
        }
    }

    public sealed class GraphicsBuffer
    {
        private Array _data;

        /// <summary>
        /// The target, count and stride are ignored and nothing is allocated, and SetData later
        /// copies any array it is given without checking it against count or stride, while Unity
        /// checks these sizes.
        /// </summary>
        public GraphicsBuffer(Target target, int count, int stride)
        {
        }

        public enum Target
        {
            Structured = 16
        }

        public void SetData(Array data) => _data = (Array)data.Clone();

        public void Release() => _data = null;
    }

    public struct RenderParams
    {
        private readonly Material _material;

        public RenderParams(Material mat)
        {
            _material = mat;
            layer = 0;
            worldBounds = new Bounds();
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
            lightProbeUsage = LightProbeUsage.Off;
            reflectionProbeUsage = ReflectionProbeUsage.Off;
            motionVectorMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        public int layer { get; set; }

        public Bounds worldBounds { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; }

        public bool receiveShadows { get; set; }

        public LightProbeUsage lightProbeUsage { get; set; }

        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public MotionVectorGenerationMode motionVectorMode { get; set; }
    }

    public enum MotionVectorGenerationMode
    {
        ForceNoMotion = 2
    }

    public static partial class Graphics
    {
        // Nothing is drawn here.
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld)
        {
        }
    }
}
