/*
 * Runs a matting model on the GPU over a frame and writes its matte into a mask buffer the caller
 * supplies. Run sizes the input tensor to the frame's aspect, fills it with the Preprocess kernel,
 * schedules the worker, then has the WriteMask kernel turn the model's output into the mask, with
 * no CPU readback along the way. The input tensor persists across calls and is rebuilt only when
 * the derived size changes; Dispose frees it and the worker.
 */
using System;
using Unity.InferenceEngine;
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
  public sealed class ModnetSegmenter : IDisposable
  {
    const int SizeMultiple = 32;   // The model's input sides are multiples of this
    const int ThreadGroupSize = 8; // The kernels' group size

    static readonly int InputWidthId = Shader.PropertyToID("_InputWidth");
    static readonly int InputHeightId = Shader.PropertyToID("_InputHeight");
    static readonly int FrameId = Shader.PropertyToID("_Frame");
    static readonly int FrameIsLinearId = Shader.PropertyToID("_FrameIsLinear");
    static readonly int InputId = Shader.PropertyToID("_Input");
    static readonly int MatteId = Shader.PropertyToID("_Matte");
    static readonly int MaskId = Shader.PropertyToID("_Mask");
    static readonly int MaskWidthId = Shader.PropertyToID("_MaskWidth");
    static readonly int MaskHeightId = Shader.PropertyToID("_MaskHeight");

    readonly Worker _worker;
    readonly ComputeShader _shader;
    readonly int _preprocessKernel;
    readonly int _writeMaskKernel;
    readonly int _shortSide;

    Tensor<float> _input; // The preprocessed frame the model reads
    int _inputWidth;
    int _inputHeight;

    public ModnetSegmenter(Model model, ComputeShader shader, int shortSide)
    {
      _worker = new Worker(model, BackendType.GPUCompute);
      _shader = shader;
      _preprocessKernel = shader.FindKernel("Preprocess");
      _writeMaskKernel = shader.FindKernel("WriteMask");
      // Rounded once here, e.g. 250 becomes 256 (250/32 ≈ 7.8, rounded to 8).
      _shortSide = RoundToMultiple(shortSide);
    }

    // Segments frame and writes the result into mask.
    public void Run(Texture frame, GraphicsBuffer mask, int maskWidth, int maskHeight)
    {
      EnsureInput(frame.width, frame.height);

      // Pinning puts the tensor in a compute buffer the Preprocess kernel can write straight into.
      var input = ComputeTensorData.Pin(_input);
      _shader.SetInt(InputWidthId, _inputWidth);
      _shader.SetInt(InputHeightId, _inputHeight);
      _shader.SetInt(FrameIsLinearId, SamplesAsLinear(frame) ? 1 : 0);
      _shader.SetTexture(_preprocessKernel, FrameId, frame);
      _shader.SetBuffer(_preprocessKernel, InputId, input.buffer);
      // Group counts round up, so 448 wide gives 56 groups and 455 would give 57, covering every
      // texel.
      _shader.Dispatch(_preprocessKernel, GroupsFor(_inputWidth), GroupsFor(_inputHeight), 1);

      _worker.Schedule(_input);
      // The output stays owned by the worker; pinning exposes its buffer to WriteMask on the GPU.
      var matte = ComputeTensorData.Pin(_worker.PeekOutput());

      // The mask is a flat buffer, so its width and height are passed alongside it.
      _shader.SetInt(MaskWidthId, maskWidth);
      _shader.SetInt(MaskHeightId, maskHeight);
      _shader.SetBuffer(_writeMaskKernel, MatteId, matte.buffer);
      _shader.SetBuffer(_writeMaskKernel, MaskId, mask);
      _shader.Dispatch(_writeMaskKernel, GroupsFor(maskWidth), GroupsFor(maskHeight), 1);
    }

    public void Dispose()
    {
      // Null if Run was never called.
      _input?.Dispose();
      _input = null;
      _worker.Dispose();
    }

    // The model's input keeps the frame's aspect with its short side at the
    // preset size; the tensor is rebuilt whenever that size changes.
    void EnsureInput(int frameWidth, int frameHeight)
    {
      // Example with short side 256: a 1920x1080 frame gives height 256 and width 256*1920/1080 ≈
      // 455.1, which rounds to 448; a portrait 1080x1920 frame gives 256x448.
      int inputWidth, inputHeight;
      if (frameWidth >= frameHeight)
      {
        inputHeight = _shortSide;
        inputWidth = RoundToMultiple((float)_shortSide * frameWidth / frameHeight);
      }
      else
      {
        inputWidth = _shortSide;
        inputHeight = RoundToMultiple((float)_shortSide * frameHeight / frameWidth);
      }

      // Same size as the last frame, so the tensor is reused.
      if (_input != null && inputWidth == _inputWidth && inputHeight == _inputHeight)
        return;

      _input?.Dispose();
      var shape = new TensorShape(1, 3, inputHeight, inputWidth);
      // The shape is batch, channels, height, width; contents are not cleared, as each Run
      // dispatches Preprocess into the tensor before scheduling the model.
      _input = new Tensor<float>(shape, new ComputeTensorData(shape.length, clearOnInit: false));
      _inputWidth = inputWidth;
      _inputHeight = inputHeight;
    }

    // Whether the frame's sRGB texels must be decoded to linear in the
    // preprocessing pass.
    static bool SamplesAsLinear(Texture frame) =>
      QualitySettings.activeColorSpace == ColorSpace.Linear && frame.isDataSRGB;

    /// <summary>
    /// Nearest multiple of 32, never below 32; e.g. 455.1 gives 14.2, rounds to 14, so 448.
    /// </summary>
    static int RoundToMultiple(float size) =>
      Mathf.Max(SizeMultiple, Mathf.RoundToInt(size / SizeMultiple) * SizeMultiple);

    /// <summary>
    /// Ceiling division by the group size.
    /// </summary>
    static int GroupsFor(int size) => (size + ThreadGroupSize - 1) / ThreadGroupSize;
  }
}
