// Stand-in for Unity's Unity.InferenceEngine (Sentis) API (Unity is not on this machine). No model is run here:
// a worker's output is a zero-filled tensor of its input's shape.
using System;
using UnityEngine;

namespace Unity.InferenceEngine
{
    public sealed class ModelAsset : UnityEngine.Object
    {
    }

    public sealed class Model
    {
    }

    public static class ModelLoader
    {
        /// <summary>
        /// Load ignores the asset and returns an empty Model here, while Unity builds the network
        /// described by the asset.
        /// </summary>
        public static Model Load(ModelAsset modelAsset) => new Model();
    }

    public enum BackendType
    {
        GPUCompute = 0
    }

    public sealed class Worker : IDisposable
    {
        private Tensor _output;

        /// <summary>
        /// The model and backend are ignored here, while Unity's Worker sets up the model to run on
        /// that backend.
        /// </summary>
        public Worker(Model model, BackendType backendType)
        {
        }

        public void Schedule(Tensor input)
        {
            _output?.Dispose();
            _output = new Tensor<float>(input.shape, new ComputeTensorData(input.shape.length, true));
        }

        public Tensor PeekOutput() => _output;

        public void Dispose() => _output?.Dispose();
    }

    public readonly struct TensorShape
    {
        private readonly int[] _dims;

        public TensorShape(int d0, int d1, int d2, int d3) => _dims = new[] { d0, d1, d2, d3 };

        public int length => _dims == null ? 0 : _dims[0] * _dims[1] * _dims[2] * _dims[3];
    }

    public abstract class Tensor : IDisposable
    {
        internal ComputeTensorData Data;

        internal TensorShape shape { get; set; }

        public void Dispose() => Data?.Release();
    }

    public sealed class Tensor<T> : Tensor where T : unmanaged
    {
        public Tensor(TensorShape shape, ComputeTensorData data)
        {
            this.shape = shape;
            Data = data;
        }
    }

    public sealed class ComputeTensorData
    {
        public ComputeTensorData(int count, bool clearOnInit = true)
        {
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, sizeof(float));
        }

        public GraphicsBuffer buffer { get; }

        public static ComputeTensorData Pin(Tensor X) => X.Data;

        internal void Release() => buffer.Release();
    }
}
