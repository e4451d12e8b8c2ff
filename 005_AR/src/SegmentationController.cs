using Mediapipe.Tasks.Vision.ImageSegmenter;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mediapipe.Unity;
using Mediapipe.Tasks.Vision.PoseLandmarker;
using System.Runtime.InteropServices;
using static Mediapipe.Unity.ImageFrameExtension;

namespace VelvoVo.ZenneLor.AR
{
  [DisallowMultipleComponent]
  public sealed class SegmentationController : MeshGenerationController<SegmentationMeshGeneration>
  {
    [SerializeField] private RawImage _backplane;

    [SerializeField,Range(0,1)] private float _mediaPipeMaskLow = 0.85f;
    [SerializeField,Range(0,1)] private float _mediaPipeMaskHigh = 0.95f;
    [SerializeField,Range(0,1)] private float _modnetMaskLow = 0.05f;
    [SerializeField,Range(0,1)] private float _modnetMaskHigh = 0.95f;

    // Smoothstep band over the hair probability, handed to the occluded pass.
    // Kept apart from the mask band: hair belongs to everyone, so the mask's
    // "is this me" cut would serve it a bad middle.
    [SerializeField,Range(0,1)] private float _hairShownBelow = 0.3f;
    [SerializeField,Range(0,1)] private float _hairHiddenAbove = 0.6f;

    // Below this gap between Low and High the mask is treated as a hard cut, so
    // the band can never divide by zero (smoothstep(a, a, x) is 0/0).
    private const float MinMaskBand = 0.001f;

    private readonly object _currentTargetLock = new object();

    private ImageSegmenterResult _currentTarget;

    private GraphicsBuffer _maskBuffer;
    private float[] _maskArray;
    private int _maskIndex = 0;
    private bool _maskOnGpu;

    // Second buffer for the GPU path: MODNet writes the next mask here while the
    // render thread keeps reading _maskBuffer for frames already submitted. The
    // two swap once per result, so a frame is never shown against a half-written
    // mask, and the mask array no longer has to cross back to the GPU per frame.
    private GraphicsBuffer _nextMaskBuffer;

    // Our own instance of the body material, carrying the occluded pass.
    private Material _occludedMaterial;

    // Hair occlusion, derived from the same segmenter run. It rides a
    // confidence channel the multiclass mask doesn't use, so the mask itself
    // stays untouched. Filled on MediaPipe threads, uploaded on the render thread.
    private readonly object _hairLock = new object();
    private float[] _hairConfidence;
    private byte[] _hairBytes;
    private bool _hairPending;
    private bool _hairSizeWarned;
    private Texture2D _hairTexture;

    public void SelectMask(int maskIndex)
    {
      _maskIndex = maskIndex;
    }

    protected override void Start()
    {
      base.Start();

      if (_meshMat == null)
        return;

      _occludedMaterial = new Material(_meshMat) { name = _meshMat.name + " (occluded)" };
      _occludedMaterial.SetFloat(OccluderStencilCompId, (float)UnityEngine.Rendering.CompareFunction.Equal);
      _occludedMaterial.SetFloat(HideHairId, 1);
      _occludedMaterial.SetTexture(HairMaskId, Texture2D.blackTexture);
      _occludedMaterial.SetFloat(HairLowId, _hairShownBelow);
      _occludedMaterial.SetFloat(HairHighId, Mathf.Max(_hairHiddenAbove, _hairShownBelow + MinMaskBand));
      _mesh.sharedMaterials = new[] { _meshMat, _occludedMaterial };
    }

    static readonly int WidthId         = Shader.PropertyToID("_Width");
    static readonly int HeightId        = Shader.PropertyToID("_Height");
    static readonly int MaskLowId       = Shader.PropertyToID("_MaskLow");
    static readonly int MaskHighId      = Shader.PropertyToID("_MaskHigh");
    static readonly int MaskBufferId    = Shader.PropertyToID("_MaskBuffer");
    static readonly int MainTexId          = Shader.PropertyToID("_MainTex");
    static readonly int OccluderStencilCompId = Shader.PropertyToID("_OccluderStencilComp");
    static readonly int HideHairId       = Shader.PropertyToID("_HideHair");
    static readonly int HairMaskId       = Shader.PropertyToID("_HairMask");
    static readonly int HairLowId        = Shader.PropertyToID("_HairLow");
    static readonly int HairHighId       = Shader.PropertyToID("_HairHigh");

    /// <summary>
    /// Render, Draw Now.
    /// </summary>
    /// <param name="target"></param>
    public void DrawNow(ImageSegmenterResult target)
    {
      _currentTarget = target;
      SyncNow();
    }

    public void InitMask(bool maskOnGpu)
    {
      _maskOnGpu = maskOnGpu;
      SetBodyInt(WidthId, imageSize.x);
      SetBodyInt(HeightId, imageSize.y);

      // The smoothstep band tracks the mask's source -- MODNet on the GPU,
      // MediaPipe otherwise -- rather than sitting at a compromise between the two.
      float low  = maskOnGpu ? _modnetMaskLow  : _mediaPipeMaskLow;
      float high = maskOnGpu ? _modnetMaskHigh : _mediaPipeMaskHigh;
      SetBodyFloat(MaskLowId, low);
      SetBodyFloat(MaskHighId, Mathf.Max(high, low + MinMaskBand));

      InitMaskBuffer();
    }

    /// <summary>
    /// Releases both mask GraphicsBuffers, clears the body material's binding to
    /// them and drops any pending hair mask.
    /// </summary>
    public void DestroyMask()
    {
      if (_meshMat != null)
        SetBodyBuffer(MaskBufferId, null);

      ClearHairMask();

      if (_maskBuffer != null)
      {
        _maskBuffer.Release();
        _maskBuffer = null;
      }

      if (_nextMaskBuffer != null)
      {
        _nextMaskBuffer.Release();
        _nextMaskBuffer = null;
      }
    }

    /// <summary>
    /// Draw, Later.
    /// </summary>
    /// <param name="target"></param>
    public void DrawLater(ImageSegmenterResult target, long ts)
    {
      UpdateCurrentTarget(target, ts);
    }

    public void DrawLater(Mediapipe.Image mask, long ts)
    {
      if (mask == null)
        return;

      lock (_currentTargetLock)
      {
        ReadMask(mask, true);
        _lastResult = ts;
        mask.Dispose();
      }
    }

    /// <summary>
    /// Runs MODNet on the GPU against the captured frame, writing straight into
    /// the inactive mask buffer; ShowGpuMask is what swaps the buffers. Returns
    /// false when there's nothing to run -- no frame, or the buffers are gone.
    /// </summary>
    public bool RunGpuMask(ModnetSegmenter segmenter, Texture frame)
    {
      if (_nextMaskBuffer == null || frame == null)
        return false;

      segmenter.Run(frame, _nextMaskBuffer, imageSize.x, imageSize.y);
      return true;
    }

    /// <summary>
    /// Hands the frame whose mask was just finished to the body material, and
    /// reuses the previous frame's buffer as the one the next run writes into.
    /// </summary>
    public void ShowGpuMask(long ts)
    {
      if (_maskBuffer == null || _nextMaskBuffer == null)
        return;

      (_nextMaskBuffer, _maskBuffer) = (_maskBuffer, _nextMaskBuffer);
      SetBodyBuffer(MaskBufferId, _maskBuffer);

      lock (_currentTargetLock)
      {
        _lastResult = ts;
      }
    }

    /// <summary>
    /// Caches one frame of hair probability for the render thread to show, read
    /// from the confidence mask at the given category.
    ///
    /// Runs on MediaPipe's callback thread: the channel is read out now, while
    /// the result still owns its memory, because the render thread picks it up a
    /// frame or more later and by then the result is disposed. The textures are
    /// the render thread's to touch, so the pixels are handed over through the
    /// lock and SyncHairMask is what uploads them.
    /// </summary>
    public void DrawHairLater(ImageSegmenterResult result, int hairCategory)
    {
      lock (_hairLock)
      {
        var confidences = result.confidenceMasks;

        if (confidences != null && confidences.Count > hairCategory && _hairConfidence != null)
        {
          var mask = confidences[hairCategory];

          // A mask the model returns at another size can't be read inside our
          // array. Left out, and the occlusion holds its last frame instead of
          // dropping out.
          if (mask.Width() * mask.Height() == _hairConfidence.Length &&
              mask.TryReadChannelNormalized(0, _hairConfidence, true))
          {
            // Rounded to the nearest byte rather than truncated.
            for (var i = 0; i < _hairConfidence.Length; ++i)
              _hairBytes[i] = (byte)(Math.Clamp(_hairConfidence[i], 0, 1) * 255 + 0.5f);

            _hairPending = true;
          }
          else if (!_hairSizeWarned)
          {
            _hairSizeWarned = true;
            Debug.LogWarning(
              $"[Segmentation] A hair mask of {mask.Width()} x {mask.Height()} " +
              $"({mask.ImageFormat()}) couldn't be read into the camera's " +
              $"{imageSize.x} x {imageSize.y}; it's left out.");
          }
        }

        // Every confidence mask and the category mask are disposed here;
        // nothing else does.
        if (confidences != null)
          foreach (var mask in confidences)
            mask.Dispose();

        result.categoryMask?.Dispose();
      }
    }

    /// <summary>
    /// Render thread. Uploads the cached hair probability when there's a new
    /// one and binds it, or drops it when hair occlusion is off.
    /// </summary>
    public void SyncHairMask(bool wanted)
    {
      if (_occludedMaterial == null)
        return;

      lock (_hairLock)
      {
        if (!_hairPending)
          return;

        _hairPending = false;

        if (!wanted)
          return;

        // The texture has to match the mask it's bound with.
        if (_hairTexture == null || _hairTexture.width != imageSize.x || _hairTexture.height != imageSize.y)
        {
          if (_hairTexture != null)
            Destroy(_hairTexture);

          _hairTexture = new Texture2D(imageSize.x, imageSize.y, TextureFormat.R8, false, true)
          {
            name = "Hair Mask",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave
          };
        }

        _hairTexture.SetPixelData(_hairBytes, 0);
      }

      _hairTexture.Apply(false);
      _occludedMaterial.SetTexture(HairMaskId, _hairTexture);
    }

    public void ClearHairMask()
    {
      lock (_hairLock)
        _hairPending = false;

      if (_occludedMaterial != null)
        _occludedMaterial.SetTexture(HairMaskId, Texture2D.blackTexture);
    }

    public long SyncResults(long ts, Dictionary<long, Texture2D> textures)
    {
      if (_lastResult > ts)
      {
        Texture2D newTexture = null;

        if (textures.ContainsKey(_lastResult))
        {
          newTexture = textures[_lastResult];
        }

        UpdateMesh(newTexture);

        return _lastResult;
      }

      return ts;
    }

    protected override void SyncNow()
    {
      lock (_currentTargetLock)
      {
        isStale = false;
      }
    }

    private void UpdateCurrentTarget(ImageSegmenterResult newTarget, long t)
    {
      lock (_currentTargetLock)
      {
        _currentTarget = newTarget;
        if (_currentTarget.categoryMask != null)
        {
          ReadMask(_currentTarget.categoryMask, true);
          _lastResult = t;
        }
        else if (_currentTarget.confidenceMasks?.Count > _maskIndex)
        {
          ReadMask(_currentTarget.confidenceMasks[_maskIndex], true);
          _lastResult = t;
        }

        // ReadMask has copied what it needs into _maskArray, and nothing else
        // disposes these masks.
        if (_currentTarget.confidenceMasks != null)
          foreach (var mask in _currentTarget.confidenceMasks)
            mask.Dispose();

        _currentTarget.categoryMask?.Dispose();
      }
    }

    public void ReadMask(Mediapipe.Image image, bool isMirrored = false)
    {
      if (image != null)
        image.TryReadChannelNormalized(0, _maskArray, isMirrored);
    }

    private void InitMaskBuffer()
    {
      DestroyMask();

      var width = imageSize.x;
      var height = imageSize.y;
      var stride = Marshal.SizeOf(typeof(float));

      _maskBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, width * height, stride);
      SetBodyBuffer(MaskBufferId, _maskBuffer);

      _maskArray = new float[width * height];
      lock (_hairLock)
      {
        _hairConfidence = new float[width * height];
        _hairBytes = new byte[width * height];
        _hairPending = false;
      }
      _maskBuffer.SetData(_maskArray);

      // A second buffer is what lets the GPU result arrive while the first is
      // still on screen. It is seeded with the same zero array.
      if (_maskOnGpu)
      {
        _nextMaskBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, width * height, stride);
        _nextMaskBuffer.SetData(_maskArray);
      }
    }

    /// <param name="texture">Frame to show in the body mesh, or null to leave
    /// the material's current _MainTex untouched.</param>
    private void UpdateMesh(Texture2D texture)
    {
      if (_maskBuffer == null)
        return;

      if (texture != null)
        SetBodyTexture(MainTexId, texture);

      if (!_maskOnGpu)
        _maskBuffer.SetData(_maskArray);

      if (_backplane != null && _backplane.isActiveAndEnabled)
        _backplane.texture = texture;
    }

    // Anything the render pass reads has to live on every material that draws the
    // body.
    void SetBodyInt(int id, int value)
    {
      _meshMat.SetInt(id, value);
      if (_occludedMaterial != null)
        _occludedMaterial.SetInt(id, value);
    }

    void SetBodyFloat(int id, float value)
    {
      _meshMat.SetFloat(id, value);
      if (_occludedMaterial != null)
        _occludedMaterial.SetFloat(id, value);
    }

    void SetBodyBuffer(int id, GraphicsBuffer buffer)
    {
      _meshMat.SetBuffer(id, buffer);
      if (_occludedMaterial != null)
        _occludedMaterial.SetBuffer(id, buffer);
    }

    void SetBodyTexture(int id, Texture texture)
    {
      _meshMat.SetTexture(id, texture);
      if (_occludedMaterial != null)
        _occludedMaterial.SetTexture(id, texture);
    }

    private void OnDisable()
    {
      DestroyMask();
    }

    private void OnDestroy()
    {
      DestroyMask();

      if (_occludedMaterial != null)
        Destroy(_occludedMaterial);

      if (_hairTexture != null)
        Destroy(_hairTexture);
    }

    private void OnApplicationQuit()
    {
      DestroyMask();
    }
  }
}
