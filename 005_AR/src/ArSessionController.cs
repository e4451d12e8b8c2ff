using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Mediapipe;
using Mediapipe.Tasks.Vision.Core;
using Mediapipe.Tasks.Vision.FaceLandmarker;
using Mediapipe.Tasks.Vision.HolisticLandmarker;
using Mediapipe.Tasks.Vision.ImageSegmenter;
using Mediapipe.Tasks.Vision.PoseLandmarker;
using Mediapipe.Unity;
using Mediapipe.Unity.Experimental;
using Unity.InferenceEngine;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Profiling;

using Debug = UnityEngine.Debug;
using VelvoVo.ZenneLor.Contracts.AR;

namespace VelvoVo.ZenneLor.AR
{
  [DisallowMultipleComponent]
  public sealed class ArSessionController : MonoBehaviour, IArSessionController, IHairSegmentation
  {
    [SerializeField] private ArSettings _appSettings;
    [SerializeField] private SegmentationController _segmentationController;
    [SerializeField] private FaceController _faceController;
    [SerializeField] private PoseController _poseController;
    [SerializeField] private ShaderVariantCollection _shaderVariants;

    // Non-serialized fields

    private ICameraPreferences _cameraPreferences;
    private IPipelinePreferences _pipelinePreferences;
    private IArTuningPreferences _arTuningPreferences;

    private ImageSourceService _imageSourceService;
    private ResourceService _resourceService;

    private Coroutine _coroutine;
    private Mediapipe.Unity.Experimental.TextureFramePool _textureFramePool;
    private bool _isPaused;
    private bool _defaultCameraApplied;
    private bool _savedArTuningApplied;

    private FaceLandmarker _faceTaskApi;
    private ImageSegmenter _segmentationTaskApi;
    private PoseLandmarker _poseTaskApi;
    private HolisticLandmarker _holisticTaskApi;

    // Body segmentation.

    private ModnetSegmenter _modnetSegmenter;
    private bool _hairSegmentationEnabled;
    private ImageSegmenter _hairTaskApi;
    private Coroutine _hairStart;
    private long _lastHairTimestamp = -1;
    private bool _hairTried;
    private readonly HashSet<object> _hairHolders = new HashSet<object>();

    private ArProfiler _profiler;

    private static readonly ProfilerMarker s_buildImagesMarker = new ProfilerMarker("ArSession.BuildImages");
    private static readonly ProfilerMarker s_dispatchMarker = new ProfilerMarker("ArSession.Dispatch");
    private static readonly ProfilerMarker s_modnetMarker = new ProfilerMarker("ArSession.Modnet");

    // Runtime inference pipeline selection

    private ArSettings.InferencePipeline? _pipelineOverride;
    private BodySegmentationDto _bodySegmentation;
    private Model _modnetModel;

    private readonly Stopwatch _stopwatch = new Stopwatch();

    // Video textures needed after their frame ends. Per frame, we need to keep a texture until
    //   all three or four results based on the texture arrive.

    private readonly Dictionary<long, Texture2D> _timedTextures = new Dictionary<long, Texture2D>();
    private readonly Stack<Texture2D> _texturePool = new Stack<Texture2D>();
    private readonly List<long> _textureEvictionScratch = new List<long>();
    private const int MaxPooledTextures = 6;
    private const long MaxTrackingWaitMs = 100;

    private long _lastPose;
    private long _lastFace;
    private long _lastSegment;
    private int _frameIndex;
    private long _modnetFrame;
    private bool _modnetFrameHasPose;
    private bool _modnetMaskReady;

    // Holding every result until the body mask arrives.

    private bool _holdForBodyMask;
    private HeldResults<FaceLandmarkerResult> _heldFaces;
    private HeldResults<PoseLandmarkerResult> _heldPoses;
    private HeldResults<HolisticLandmarkerResult> _heldHolistic;

    public event Action<PoseLandmarkerResult, Image, long> OnPoseRecognitionResult;
    public event Action<FaceLandmarkerResult, Image, long> OnFaceRecognitionResult;
    public event Action<ImageSegmenterResult, Image, long> OnSegmentationRecognitionResult;

    public FaceController FaceController => _faceController;
    public PoseController PoseController => _poseController;
    public SegmentationController SegmentationController => _segmentationController;

    public void Initialize(
      ICameraPreferences cameraPreferences,
      IPipelinePreferences pipelinePreferences,
      IArTuningPreferences arTuningPreferences)
    {
      _cameraPreferences = cameraPreferences;
      _pipelinePreferences = pipelinePreferences;
      _arTuningPreferences = arTuningPreferences;
    }

    private void Awake()
    {
      _heldFaces = new HeldResults<FaceLandmarkerResult>(
        (in FaceLandmarkerResult source, ref FaceLandmarkerResult destination) => source.CloneTo(ref destination),
        (in FaceLandmarkerResult result, long timestamp) => _faceController.DrawLater(result, timestamp));
      _heldPoses = new HeldResults<PoseLandmarkerResult>(
        (in PoseLandmarkerResult source, ref PoseLandmarkerResult destination) => source.CloneTo(ref destination),
        (in PoseLandmarkerResult result, long timestamp) => _poseController.DrawLater(result, timestamp),
        DisposeSegmentationMasks);
      _heldHolistic = new HeldResults<HolisticLandmarkerResult>(
        (in HolisticLandmarkerResult source, ref HolisticLandmarkerResult destination) => source.CloneTo(ref destination),
        (in HolisticLandmarkerResult result, long timestamp) => SplitHolisticResult(result, timestamp));
    }

    public void SetPoseSmoothingFactor(float value)
    {
      _poseController.SmoothingFactor = value;
    }

    // Hair segmentation runs while it is enabled and at least one holder (an item's body occluder) wants the hair.
    public void SetHairSegmentationEnabled(bool enabled)
    {
      if (_hairSegmentationEnabled == enabled) return;

      _hairSegmentationEnabled = enabled;
      UpdateHairSegmentation();
    }

    public void SetHairWanted(object holder, bool wanted)
    {
      if (holder == null) return;

      bool changed = wanted ? _hairHolders.Add(holder) : _hairHolders.Remove(holder);
      if (changed) UpdateHairSegmentation();
    }

    // WantsHairRun starts the segmenter on the next frame that needs it; once none does, it is stopped and its
    // mask taken off the body, so no hair stays hidden.
    private void UpdateHairSegmentation()
    {
      if (_hairSegmentationEnabled && _hairHolders.Count > 0) return;

      StopHairSegmentation();
      if (_segmentationController != null) _segmentationController.ClearHairMask();
    }

    private IEnumerator Start()
    {
      yield return InitializeAr();

      // Compile every shader variant before any 3D model renders. Without this, a variant
      // is compiled on the first frame that reaches it, which shows up as a hitch.
      if (_shaderVariants != null)
      {
        _shaderVariants.WarmUp();
        yield return null;
      }

      _stopwatch.Start();
    }

    private IEnumerator InitializeAr()
    {
      switch (_appSettings.AssetLoaderType)
      {
        case ArSettings.AssetLoaderKind.AssetBundle:
          _resourceService = new ResourceService(new AssetBundleResourceManager("mediapipe", "Cache"));
          break;
        case ArSettings.AssetLoaderKind.StreamingAssets:
          _resourceService = new ResourceService(new StreamingAssetsResourceManager());
          break;
        case ArSettings.AssetLoaderKind.Local:
          Debug.LogError("LocalResourceManager is only supported in the Unity Editor.");
          yield break;
        default:
          Debug.LogError($"Unknown AssetLoaderType: {_appSettings.AssetLoaderType}");
          yield break;
      }

      DecideInferenceMode();

      if (_appSettings.PreferableInferenceMode == InferenceMode.GPU)
      {
        Debug.Log("Initializing GPU resources...");
        yield return GpuManager.Initialize();

        if (!GpuManager.IsInitialized)
        {
          Debug.LogWarning("GPU not available, falling back to CPU.");
        }
      }

      _imageSourceService = new ImageSourceService(
        _appSettings.BuildWebCamSource(),
        _appSettings.BuildStaticImageSource(),
        _appSettings.BuildVideoSource());
      _imageSourceService.Switch(_appSettings.DefaultImageSource);
    }

    private void DecideInferenceMode()
    {
      // Inference mode is left at whatever the settings hold.
    }

    public void Play()
    {
      if (_coroutine != null)
      {
        Stop();
      }

      _isPaused = false;
      _coroutine = StartCoroutine(Run());
    }

    public void Pause()
    {
      _isPaused = true;
    }

    public void Resume()
    {
      _isPaused = false;
    }

    public void Stop()
    {
      if (_coroutine != null)
      {
        StopCoroutine(_coroutine);
        _coroutine = null;
      }

      _imageSourceService?.CurrentSource?.Stop();

      _faceTaskApi?.Close();
      _faceTaskApi = null;
      _poseTaskApi?.Close();
      _poseTaskApi = null;
      _segmentationTaskApi?.Close();
      _segmentationTaskApi = null;
      _holisticTaskApi?.Close();
      _holisticTaskApi = null;

      _modnetSegmenter?.Dispose();
      _modnetSegmenter = null;
      _modnetMaskReady = false;
      StopHairSegmentation();

      ClearHeldResults();

      _segmentationController.DestroyMask();
      _textureFramePool?.Dispose();
      _textureFramePool = null;

      foreach (var texture in _timedTextures.Values)
      {
        Destroy(texture);
      }
      _timedTextures.Clear();

      while (_texturePool.Count > 0)
      {
        Destroy(_texturePool.Pop());
      }

      _frameIndex = 0;

      _profiler?.Flush();
      _profiler = null;
    }

    public void SelectCamera(int index)
    {
      Stop();
      // The index is into GetAvailableInputCameraNames, which leaves out the output camera; the source takes the device's.
      var names = GetAvailableInputCameraNames();
      int device = index >= 0 && index < names.Count ? Array.FindIndex(WebCamTexture.devices, d => d.name == names[index]) : index;
      _imageSourceService?.CurrentSource?.SelectSource(device);
      // Restart the session so the newly selected webcam is played.
      Play();
    }

    public void SelectImageSource(ImageSourceTypeDto type)
    {
      var sourceType = type switch
      {
        ImageSourceTypeDto.WebCamera => ImageSourceType.WebCamera,
        ImageSourceTypeDto.Video => ImageSourceType.Video,
        ImageSourceTypeDto.Image => ImageSourceType.Image,
        _ => throw new ArgumentException($"Unsupported image source type: {type}")
      };

      _imageSourceService.Switch(sourceType);
    }

    public void SelectInferencePipeline(InferencePipelineDto pipeline)
    {
      var mapped = MapPipeline(pipeline);
      if (_pipelineOverride == mapped)
      {
        return;
      }

      _pipelineOverride = mapped;
      if (_coroutine != null)
      {
        Play();
      }
    }

    public void SelectBodySegmentation(BodySegmentationDto segmentation)
    {
      // A changed body segmentation rebuilds a running pipeline.
      if (_bodySegmentation != null &&
          _bodySegmentation.Model == segmentation.Model &&
          _bodySegmentation.ModnetInputShortSide == segmentation.ModnetInputShortSide)
      {
        return;
      }

      _bodySegmentation = segmentation;
      if (_coroutine != null)
      {
        Play();
      }
    }

    private static ArSettings.InferencePipeline MapPipeline(InferencePipelineDto pipeline)
    {
      return pipeline switch
      {
        InferencePipelineDto.SeparateGraphs => ArSettings.InferencePipeline.SeparateGraphs,
        InferencePipelineDto.Holistic => ArSettings.InferencePipeline.Holistic,
        _ => throw new ArgumentException($"Unsupported inference pipeline: {pipeline}")
      };
    }

    private ArSettings.InferencePipeline ActivePipeline =>
      _pipelineOverride ?? _appSettings.Pipeline;

    private IEnumerator Run()
    {
      if (!_pipelineOverride.HasValue && _pipelinePreferences?.GetPipeline() is { } saved)
      {
        _pipelineOverride = MapPipeline(saved);
      }

      var background = _appSettings.RunningMode == RunningMode.LIVE_STREAM;
      bool modnet = background &&
                     _bodySegmentation?.Model == BodySegmentationModelDto.Modnet &&
                     TryCreateModnetSegmenter();

      // MODNet produces its own mask, so MediaPipe's segmentation is left out and the results
      // are held until MODNet's mask for their frame is shown.
      ClearHeldResults();
      _holdForBodyMask = modnet;

      if (ActivePipeline == ArSettings.InferencePipeline.Holistic)
      {
        yield return _resourceService.PrepareAssetAsync(_appSettings.HolisticModelPath);
        _holisticTaskApi = HolisticLandmarker.CreateFromOptions(
          GetHolisticLandmarkerOptions(
            background ? OnHolisticDetectionOutput : null,
            _appSettings.OutputHolisticSegmentationMask && !modnet),
          GpuManager.GpuResources);
      }
      else
      {
        yield return _resourceService.PrepareAssetAsync(_appSettings.FaceLandmarkerModelPath);
        if (!modnet)
        {
          yield return _resourceService.PrepareAssetAsync(_appSettings.SegmentationModelPath);
        }
        yield return _resourceService.PrepareAssetAsync(_appSettings.PoseModelPath);

        _faceTaskApi = FaceLandmarker.CreateFromOptions(
          GetFaceLandmarkerOptions(background ? OnFaceLandmarkDetectionOutput : null),
          GpuManager.GpuResources);
        _poseTaskApi = PoseLandmarker.CreateFromOptions(
          GetPoseLandmarkerOptions(background ? OnPoseDetectionOutput : null),
          GpuManager.GpuResources);

        if (!modnet)
        {
          _segmentationTaskApi = ImageSegmenter.CreateFromOptions(
            GetSegmentationOptions(background ? OnSegmentationOutput : null),
            GpuManager.GpuResources);
        }
      }

      var imageSource = _imageSourceService.CurrentSource;

      // One-time: pick a real webcam over the OBS virtual output.
      if (!_defaultCameraApplied && imageSource is WebCamSource)
      {
        SetDefaultCamera();
        _defaultCameraApplied = true;
      }

      // The saved smoothing factor is applied once.
      if (!_savedArTuningApplied)
      {
        ApplySavedArTuning();
        _savedArTuningApplied = true;
      }

      yield return imageSource.Play();

      if (!imageSource.isPrepared)
      {
        Debug.LogError("Failed to start ImageSource, exiting...");
        yield break;
      }

      _textureFramePool = new Mediapipe.Unity.Experimental.TextureFramePool(
        imageSource.textureWidth,
        imageSource.textureHeight,
        TextureFormat.RGBA32,
        5);

      SetupMeshController(_faceController, imageSource);
      SetupMeshController(_poseController, imageSource);
      SetupMeshController(_segmentationController, imageSource);

      _segmentationController.InitMask(maskOnGpu: modnet);
      _segmentationController.SelectMask(0);

      var imageTransformationOptions = imageSource.GetTransformationOptions();
      var flipHorizontally = imageTransformationOptions.flipHorizontally;
      var flipVertically = imageTransformationOptions.flipVertically;

      var imageProcessingOptions = new ImageProcessingOptions(
        rotationDegrees: (int)imageTransformationOptions.rotationAngle);

      var req = new AsyncGPUReadbackRequest();
      var waitUntilReqDone = new WaitUntil(() => req.done);
      // Allocated once and reused for every face result.
      var faceLandmarkerResult = FaceLandmarkerResult.Alloc(_appSettings.NumFaces);

      // Images are built on the GPU only on OpenGL ES 3 with GPU resources available.
      bool gpuReadback = SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLES3 &&
                         GpuManager.GpuResources != null;
      GlContext glContext = gpuReadback ? GpuManager.GetGlContext() : null;

      try
      {
        bool holistic = ActivePipeline == ArSettings.InferencePipeline.Holistic;
        var runningMode = _appSettings.RunningMode;
        var holisticResult = default(HolisticLandmarkerResult);
        _profiler = _appSettings.EnableProfiling
          ? new ArProfiler(holistic ? "Holistic" : "Separate", _appSettings.ProfilingReportInterval)
          : null;

        while (true)
        {
          if (_isPaused)
          {
            yield return new WaitWhile(() => _isPaused);
          }

          if (!_textureFramePool.TryGetTextureFrame(out var textureFrame))
          {
            yield return new WaitForEndOfFrame();
            continue;
          }

          // Segmentation, pose and hair run only in LIVE_STREAM, each on its own interval.
          bool liveStream = runningMode == RunningMode.LIVE_STREAM;
          bool needsMask = liveStream &&
                           _frameIndex % _appSettings.SegmentationInferenceInterval == 0;
          bool wantsSegmentation = needsMask && !holistic && !modnet;
          bool wantsPose = !holistic && liveStream &&
                           _frameIndex % _appSettings.PoseInferenceInterval == 0;
          bool wantsHair = liveStream && WantsHairRun();
          Image image = null, segmentationImage = null, poseImage = null, hairImage = null;
          Texture2D framePixels = null;

          if (gpuReadback)
          {
            // Wait for the frame to finish rendering before reading its texture on the GPU.
            yield return new WaitForEndOfFrame();

            textureFrame.ReadTextureOnGPU(imageSource.GetCurrentTexture(), flipHorizontally, flipVertically);
            image = textureFrame.BuildGPUImage(glContext);
            if (wantsSegmentation) segmentationImage = textureFrame.BuildGPUImage(glContext);
            if (wantsPose) poseImage = textureFrame.BuildGPUImage(glContext);
            if (wantsHair) hairImage = textureFrame.BuildGPUImage(glContext);
            // The frame's pixels are copied on the GPU into a pooled texture, so they outlive the texture frame.
            if (liveStream)
            {
              framePixels = AcquireTimedTexture(
                imageSource.textureWidth,
                imageSource.textureHeight);
              CopyFrameOnGPU(imageSource.GetCurrentTexture(), framePixels, flipHorizontally, flipVertically);
            }
          }
          else
          {
            req = textureFrame.ReadTextureAsync(imageSource.GetCurrentTexture(), flipHorizontally, flipVertically);

            yield return waitUntilReqDone;

            if (req.hasError)
            {
              Debug.LogError("Failed to read texture from the image source, exiting...");
              break;
            }

            image = textureFrame.BuildCPUImage();
            if (wantsSegmentation) segmentationImage = textureFrame.BuildCPUImage();
            if (wantsPose) poseImage = textureFrame.BuildCPUImage();
            if (wantsHair) hairImage = textureFrame.BuildCPUImage();
            // The frame's pixels are copied into a pooled texture, so they outlive the texture frame.
            if (liveStream)
            {
              framePixels = AcquireTimedTexture(
                imageSource.textureWidth,
                imageSource.textureHeight);
              framePixels.SetPixels32(textureFrame.GetPixels32());
              framePixels.Apply(updateMipmaps: false);
            }
            textureFrame.Release();
          }

          if (holistic)
          {
            long currentTimestamp = GetCurrentTimestampMillisec();

            switch (runningMode)
            {
              case RunningMode.IMAGE:
                if (_holisticTaskApi.TryDetect(image, ref holisticResult))
                {
                  // Defer to LateUpdate, where the session has aligned with the other
                  // deferred results on the same frame.
                  SplitHolisticResult(holisticResult, currentTimestamp);
                }
                break;
              case RunningMode.VIDEO:
                if (_holisticTaskApi.TryDetectForVideo(image, currentTimestamp, ref holisticResult))
                {
                  SplitHolisticResult(holisticResult, currentTimestamp);
                }
                break;
              case RunningMode.LIVE_STREAM:
                _holisticTaskApi.DetectAsync(image, currentTimestamp);
                _timedTextures[currentTimestamp] = framePixels;
                if (modnet) RunModnet(framePixels, currentTimestamp, frameHasPose: false);
                break;
            }
          }
          else
          {
            switch (runningMode)
            {
              case RunningMode.IMAGE:
                if (_faceTaskApi.TryDetect(image, imageProcessingOptions, ref faceLandmarkerResult))
                {
                  _faceController.DrawNow(faceLandmarkerResult);
                }
                else
                {
                  _faceController.DrawNow(default);
                }
                break;
              case RunningMode.VIDEO:
                if (_faceTaskApi.TryDetectForVideo(image, GetCurrentTimestampMillisec(), imageProcessingOptions, ref faceLandmarkerResult))
                {
                  _faceController.DrawNow(faceLandmarkerResult);
                }
                else
                {
                  _faceController.DrawNow(default);
                }
                break;
              case RunningMode.LIVE_STREAM:
                // Defer drawing to LateUpdate so that all results lands before positioning
                // otherwise if model results are faster, it'll cause some jitter or delay.

                var timestamp = GetCurrentTimestampMillisec();

                _faceTaskApi.DetectAsync(image, timestamp, imageProcessingOptions);
                if (wantsSegmentation) _segmentationTaskApi.SegmentAsync(segmentationImage, timestamp, imageProcessingOptions);
                if (wantsPose) _poseTaskApi.DetectAsync(poseImage, timestamp, imageProcessingOptions);

                _timedTextures[timestamp] = framePixels;
                if (modnet) RunModnet(framePixels, timestamp, wantsPose);
                break;
            }
          }

          if (hairImage != null) SegmentHair(hairImage, imageProcessingOptions);

          _frameIndex++;

          // Everything this frame submits has been submitted by now.
          if (liveStream) _profiler?.RecordSubmit();

          // Drop this frame's references.
          textureFrame = null;
          image = null;
          segmentationImage = null;
          poseImage = null;
          hairImage = null;
          framePixels = null;
        }
      }
      finally
      {
        glContext?.Dispose();
      }
    }

    // Pixel updates that the anatomy alignment needs in the same frame get done from
    // LateUpdate, after All MediaPipe graphs results are settled.
    private void LateUpdate()
    {
      ShowModnetMaskWithTracking();
      _lastSegment = _segmentationController.SyncResults(_lastSegment, _timedTextures);
      _segmentationController.SyncHairMask(_hairSegmentationEnabled && _hairHolders.Count > 0);

      // Held results are released up to the timestamp of the mask just synced, so the figure
      // and its mask stay on the same frame.
      if (_holdForBodyMask)
      {
        _heldFaces.Release(_lastSegment);
        _heldPoses.Release(_lastSegment);
        _heldHolistic.Release(_lastSegment);
      }

      _lastPose = _poseController.SyncResults(_lastPose);
      _lastFace = _faceController.SyncResults(_lastFace, _timedTextures);

      _profiler?.Tick();

      // A dropped result would leak its frame's texture: keep only the newest textures plus
      // those whose results are still in use.
      if (_timedTextures.Count >= MaxPooledTextures)
      {
        _textureEvictionScratch.Clear();
        foreach (long key in _timedTextures.Keys)
        {
          if (key != _lastPose && key != _lastFace && key != _lastSegment && key != _modnetFrame)
          {
            _textureEvictionScratch.Add(key);
          }
        }
        // Oldest first, so a pending result keeps working until it has its turn.
        _textureEvictionScratch.Sort();
        for (int i = 0; i < _textureEvictionScratch.Count - (MaxPooledTextures - 2); i++)
        {
          long key = _textureEvictionScratch[i];
          ReleaseTimedTexture(_timedTextures[key]);
          _timedTextures.Remove(key);
        }
      }
    }

    // =========================================================
    // Body segmentation
    // =========================================================

    private void RunModnet(Texture2D frame, long timestamp, bool frameHasPose)
    {
      // A new mask can only start once the previous one has been shown.
      if (_modnetMaskReady) return;

      if (_segmentationController.RunGpuMask(_modnetSegmenter, frame))
      {
        _modnetFrame = timestamp;
        _modnetFrameHasPose = frameHasPose;
        _modnetMaskReady = true;
      }
    }

    // Lays a completed mask over the held figure, once perception is done or has gone a little too
    // long.
    private void ShowModnetMaskWithTracking()
    {
      if (!_modnetMaskReady) return;

      long wait = GetCurrentTimestampMillisec() - _modnetFrame;
      if (wait < MaxTrackingWaitMs && !IsTrackingDoneWith(_modnetFrame)) return;

      _segmentationController.ShowGpuMask(_modnetFrame);
      _modnetMaskReady = false;
      _profiler?.RecordResult("modnet", wait);
    }

    // A timestamp at least as new as the mask means whatever was detected on the frame the mask
    // was made from has already been delivered.
    private bool IsTrackingDoneWith(long frame)
    {
      if (_holisticTaskApi != null) return _heldHolistic.LatestTimestamp >= frame;

      // Pose is only driven on frames its own interval visits.
      if (_faceTaskApi != null && _heldFaces.LatestTimestamp < frame) return false;
      if (_modnetFrameHasPose && _poseTaskApi != null && _heldPoses.LatestTimestamp < frame) return false;

      return true;
    }

    // Returns false (falling back to MediaPipe's body segmentation) when MODNet can't run here.
    private bool TryCreateModnetSegmenter()
    {
      if (!SystemInfo.supportsComputeShaders)
      {
        Debug.LogWarning("MODNet needs compute shaders, which this graphics device lacks; using MediaPipe's body segmentation.");
        return false;
      }

      if (_appSettings.ModnetModel == null || _appSettings.ModnetShader == null)
      {
        Debug.LogError("MODNet's model or compute shader isn't set on ArSettings; using MediaPipe's body segmentation.");
        return false;
      }

      try
      {
        // The loaded model is kept across Play()s. A failed load is retried on the next Play.
        _modnetModel ??= ModelLoader.Load(_appSettings.ModnetModel);
        _modnetSegmenter = new ModnetSegmenter(_modnetModel, _appSettings.ModnetShader, _bodySegmentation.ModnetInputShortSide);
        return true;
      }
      catch (Exception exception)
      {
        Debug.LogException(exception);
        Debug.LogError("MODNet couldn't start; using MediaPipe's body segmentation.");
        return false;
      }
    }

    // =========================================================
    // Hair segmentation
    // =========================================================
    // A MediaPipe segmenter whose hair mask lets items' body occluders hide the player's hair.

    private bool WantsHairRun()
    {
      if (!_hairSegmentationEnabled || _hairHolders.Count == 0) return false;

      // The segmenter starts on first demand, and only once: retrying after a failed start
      // would log an error on every frame.
      if (_hairTaskApi == null)
      {
        if (!_hairTried)
        {
          _hairTried = true;
          _hairStart = StartCoroutine(StartHairSegmentation());
        }
        return false;
      }

      return _frameIndex % _appSettings.HairInferenceInterval == 0;
    }

    private void SegmentHair(Image image, ImageProcessingOptions imageProcessingOptions)
    {
      long timestamp = GetCurrentTimestampMillisec();
      if (_hairTaskApi == null || timestamp <= _lastHairTimestamp)
      {
        image.Dispose();
        return;
      }

      _lastHairTimestamp = timestamp;

      _hairTaskApi.SegmentAsync(image, timestamp, imageProcessingOptions);
    }

    private IEnumerator StartHairSegmentation()
    {
      string path = _appSettings.HairModelPath;

      // A missing model gets a clearer error here than the resource manager would give.
      if (_appSettings.AssetLoaderType == ArSettings.AssetLoaderKind.StreamingAssets &&
          !System.IO.File.Exists(System.IO.Path.Combine(Application.streamingAssetsPath, path)))
      {
        Debug.LogError($"[ArSession] {path} isn't in StreamingAssets, so items' body occluders hide none of the player's hair.");
        _hairStart = null;
        yield break;
      }

      yield return _resourceService.PrepareAssetAsync(path);

      try
      {
        _hairTaskApi = ImageSegmenter.CreateFromOptions(GetHairSegmentationOptions(), GpuManager.GpuResources);
        Debug.Log("[ArSession] Hair segmentation started: an item's body occluder hides the player's hair.");
      }
      catch (Exception exception)
      {
        Debug.LogException(exception);
        Debug.LogError("[ArSession] Hair segmentation couldn't start, so items' body occluders hide none of the player's hair.");
      }

      _hairStart = null;
    }

    private void StopHairSegmentation()
    {
      if (_hairStart != null)
      {
        StopCoroutine(_hairStart);
        _hairStart = null;
      }

      _hairTaskApi?.Close();
      _hairTaskApi = null;
      _hairTried = false;
      _lastHairTimestamp = -1;
    }

    private void OnHairOutput(ImageSegmenterResult result, Image image, long timestamp)
    {
      _profiler?.RecordResult("hair", GetCurrentTimestampMillisec() - timestamp);

      // Deferred: the body stencil it writes must reach the frame shown with the hair in it.
      _segmentationController.DrawHairLater(result, 1);
    }

    private void OnFaceLandmarkDetectionOutput(FaceLandmarkerResult result, Image image, long timestamp)
    {
      _profiler?.RecordResult("face", GetCurrentTimestampMillisec() - timestamp);

      // While a body mask is outstanding the result is held, so the two reach the same LateUpdate.
      if (_holdForBodyMask)
      {
        _heldFaces.Hold(result, timestamp);
      }
      else
      {
        _faceController.DrawLater(result, timestamp);
      }
      OnFaceRecognitionResult?.Invoke(result, image, timestamp);
    }

    private void OnPoseDetectionOutput(PoseLandmarkerResult result, Image image, long timestamp)
    {
      _profiler?.RecordResult("pose", GetCurrentTimestampMillisec() - timestamp);

      if (_holdForBodyMask)
      {
        _heldPoses.Hold(result, timestamp);
      }
      else
      {
        _poseController.DrawLater(result, timestamp);
      }
      OnPoseRecognitionResult?.Invoke(result, image, timestamp);
    }

    private void OnSegmentationOutput(ImageSegmenterResult result, Image image, long timestamp)
    {
      _profiler?.RecordResult("seg", GetCurrentTimestampMillisec() - timestamp);

      // Deferred into LateUpdate, like the pose and face.
      _segmentationController.DrawLater(result, timestamp);

      OnSegmentationRecognitionResult?.Invoke(result, image, timestamp);
    }

    // Same deferral as the separate graphs: the mask has to land on the shared timestamp
    // before the LateUpdate positions the meshes against it.
    private void OnHolisticDetectionOutput(in HolisticLandmarkerResult result, Image image, long timestamp)
    {
      _profiler?.RecordResult("holistic", GetCurrentTimestampMillisec() - timestamp);

      // One graph, all results on this timestamp: held together while a body mask is outstanding.
      if (_holdForBodyMask)
      {
        _heldHolistic.Hold(result, timestamp);
      }
      else
      {
        SplitHolisticResult(result, timestamp);
      }
    }

    private void ClearHeldResults()
    {
      _holdForBodyMask = false;
      _heldFaces.Clear();
      _heldPoses.Clear();
      _heldHolistic.Clear();
    }

    private static void DisposeSegmentationMasks(in PoseLandmarkerResult result)
    {
      // The pose graph's masks go unused; release them here so the GPU resource count
      // doesn't grow.
      if (result.segmentationMasks == null) return;
      foreach (var mask in result.segmentationMasks)
      {
        mask.Dispose();
      }
      result.segmentationMasks.Clear();
    }

    private void SplitHolisticResult(in HolisticLandmarkerResult result, long timestamp)
    {
      _faceController.DrawLater(result.faceLandmarks, result.faceBlendshapes, timestamp);
      _poseController.DrawLater(result.poseLandmarks, timestamp);
      _segmentationController.DrawLater(result.segmentationMask, timestamp);
    }

    private long GetCurrentTimestampMillisec()
    {
      return _stopwatch.IsRunning
        ? _stopwatch.ElapsedTicks / System.TimeSpan.TicksPerMillisecond
        : -1;
    }

    // =========================================================
    // Timed texture pool
    // =========================================================

    // Frame textures are pooled rather than allocated fresh every frame.
    private Texture2D AcquireTimedTexture(int width, int height)
    {
      while (_texturePool.Count > 0)
      {
        Texture2D pooled = _texturePool.Pop();
        if (pooled != null && pooled.width == width && pooled.height == height)
        {
          return pooled;
        }

        // A frame source changed size since this texture was made, so it can no longer be reused.
        if (pooled != null)
        {
          Destroy(pooled);
        }
      }

      return new Texture2D(width, height);
    }

    private static void CopyFrameOnGPU(Texture source, Texture2D destination, bool flipHorizontally, bool flipVertically)
    {
      var scale = new Vector2(flipHorizontally ? -1f : 1f, flipVertically ? -1f : 1f);
      var offset = new Vector2(flipHorizontally ? 1f : 0f, flipVertically ? 1f : 0f);
      var renderTexture = RenderTexture.GetTemporary(destination.width, destination.height, 0, destination.graphicsFormat);
      Graphics.Blit(source, renderTexture, scale, offset);
      Graphics.CopyTexture(renderTexture, destination);
      RenderTexture.ReleaseTemporary(renderTexture);
    }

    private void ReleaseTimedTexture(Texture2D texture)
    {
      if (texture == null)
      {
        return;
      }

      if (_texturePool.Count < MaxPooledTextures)
      {
        _texturePool.Push(texture);
      }
      else
      {
        Destroy(texture);
      }
    }

    // =========================================================
    // Initialize Mesh Controllers
    // =========================================================

    private static void SetupMeshController<T>(MeshGenerationController<T> meshController, ImageSource imageSource, bool expectedToBeMirrored = false) where T : LandmarkProcessing
    {
      meshController.isMirrored = expectedToBeMirrored;
      meshController.imageSize = new Vector2Int(imageSource.textureWidth, imageSource.textureHeight);
    }

    private PoseLandmarkerOptions GetPoseLandmarkerOptions(PoseLandmarkerOptions.ResultCallback resultCallback = null)
    {
      var baseOptions = new Mediapipe.Tasks.Core.BaseOptions(
        Mediapipe.Tasks.Core.BaseOptions.Delegate.CPU,
        modelAssetPath: _appSettings.PoseModelPath);

      return new PoseLandmarkerOptions(
        baseOptions: baseOptions,
        runningMode: _appSettings.RunningMode,
        numPoses: _appSettings.NumFaces,
        minPoseDetectionConfidence: _appSettings.MinPoseDetectionConfidence,
        minPosePresenceConfidence: _appSettings.MinPosePresenceConfidence,
        minTrackingConfidence: 0.5f,
        outputSegmentationMasks: _appSettings.OutputSegmentation,
        resultCallback: resultCallback
        );
    }

    private FaceLandmarkerOptions GetFaceLandmarkerOptions(FaceLandmarkerOptions.ResultCallback resultCallback = null)
    {
      var baseOptions = new Mediapipe.Tasks.Core.BaseOptions(
        Mediapipe.Tasks.Core.BaseOptions.Delegate.CPU,
        modelAssetPath: _appSettings.FaceLandmarkerModelPath);

      return new FaceLandmarkerOptions(
        baseOptions: baseOptions,
        runningMode: _appSettings.RunningMode,
        numFaces: _appSettings.NumFaces,
        minFaceDetectionConfidence: _appSettings.MinFaceDetectionConfidence,
        minFacePresenceConfidence: _appSettings.MinFacePresenceConfidence,
        minTrackingConfidence: _appSettings.MinFaceTrackingConfidence,
        outputFaceBlendshapes: _appSettings.OutputFaceBlendshapes,
        outputFacialTransformationMatrixes: _appSettings.OutputFacialTransformationMatrixes,
        resultCallback: resultCallback
      );
    }

    private ImageSegmenterOptions GetSegmentationOptions(ImageSegmenterOptions.ResultCallback resultCallback = null)
    {
      var baseOptions = new Mediapipe.Tasks.Core.BaseOptions(
        Mediapipe.Tasks.Core.BaseOptions.Delegate.CPU,
        modelAssetPath: _appSettings.SegmentationModelPath);

      return new ImageSegmenterOptions(
        baseOptions: baseOptions,
        runningMode: _appSettings.RunningMode,
        outputConfidenceMasks: _appSettings.OutputConfidenceMasks,
        outputCategoryMask: _appSettings.OutputCategoryMask,
        resultCallback: resultCallback
      );
    }

    // Confidence masks only, delivered asynchronously to OnHairOutput.
    private ImageSegmenterOptions GetHairSegmentationOptions()
    {
      var baseOptions = new Mediapipe.Tasks.Core.BaseOptions(
        Mediapipe.Tasks.Core.BaseOptions.Delegate.CPU,
        modelAssetPath: _appSettings.HairModelPath);

      return new ImageSegmenterOptions(
        baseOptions: baseOptions,
        runningMode: RunningMode.LIVE_STREAM,
        outputConfidenceMasks: true,
        outputCategoryMask: false,
        resultCallback: OnHairOutput);
    }

    private HolisticLandmarkerOptions GetHolisticLandmarkerOptions(HolisticLandmarkerOptions.ResultCallback resultCallback, bool outputSegmentationMask)
    {
      var baseOptions = new Mediapipe.Tasks.Core.BaseOptions(
        Mediapipe.Tasks.Core.BaseOptions.Delegate.CPU,
        modelAssetPath: _appSettings.HolisticModelPath);

      return new HolisticLandmarkerOptions(
        baseOptions: baseOptions,
        runningMode: _appSettings.RunningMode,
        minFaceDetectionConfidence: _appSettings.MinHolisticFaceDetectionConfidence,
        minFaceSuppressionThreshold: _appSettings.MinHolisticFaceSuppressionThreshold,
        minFaceLandmarksConfidence: _appSettings.MinHolisticFaceLandmarksConfidence,
        minPoseDetectionConfidence: _appSettings.MinHolisticPoseDetectionConfidence,
        minPoseSuppressionThreshold: _appSettings.MinHolisticPoseSuppressionThreshold,
        minPoseLandmarksConfidence: _appSettings.MinHolisticPoseLandmarksConfidence,
        minHandLandmarksConfidence: _appSettings.MinHolisticHandLandmarksConfidence,
        outputFaceBlendshapes: _appSettings.OutputHolisticFaceBlendshapes,
        outputSegmentationMask: outputSegmentationMask,
        resultCallback: resultCallback
      );
    }

    // Applies the smoothing factor saved from the last session.
    private void ApplySavedArTuning()
    {
      if (_arTuningPreferences?.GetSmoothingFactor() is float factor)
      {
        _poseController.SmoothingFactor = factor;
      }
    }

    // Picks a real webcam, skipping the OBS Virtual Camera (which feeds the AR
    // app's own output back as input). Sets the selection on the image source before
    // its coroutine has opened the device, so it connects to the right camera
    // without restarting that coroutine.
    private void SetDefaultCamera()
    {
      var devices = WebCamTexture.devices;

      // First device that isn't the app's own output camera.
      int firstUsableIndex = -1;
      for (int i = 0; i < devices.Length; i++)
      {
        if (!_appSettings.IsOutputCamera(devices[i].name))
        {
          firstUsableIndex = i;
          break;
        }
      }

      if (firstUsableIndex == -1) return;

      _imageSourceService.CurrentSource.SelectSource(firstUsableIndex);

      // Overrides the default pick above, but only for a camera that's still attached.
      string saved = _cameraPreferences?.GetDefaultCamera();
      if (saved != null)
      {
        for (int i = 0; i < devices.Length; i++)
        {
          if (devices[i].name == saved)
          {
            _imageSourceService.CurrentSource.SelectSource(i);
            return;
          }
        }
      }
    }

    public IReadOnlyList<string> GetAvailableInputCameraNames()
    {
      var list = new List<string>();
      foreach (var d in WebCamTexture.devices)
      {
        if (!_appSettings.IsOutputCamera(d.name)) list.Add(d.name);
      }
      return list;
    }

    private void OnDestroy()
    {
      _modnetSegmenter?.Dispose();
      _modnetSegmenter = null;
      _hairTaskApi?.Close();
      _hairTaskApi = null;
    }

    private void OnApplicationQuit()
    {
      // GpuManager stays alive across Play/Stop cycles, so it is shut down when the
      // application quits.
      GpuManager.Shutdown();
    }
  }
}
