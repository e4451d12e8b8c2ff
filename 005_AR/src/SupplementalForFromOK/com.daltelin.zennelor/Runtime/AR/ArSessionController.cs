/*
 * Runs MediaPipe inference on frames from a webcam, video or static image and feeds the results to
 * face, pose and segmentation mesh controllers, either through three separate tasks or one
 * holistic task. The Start coroutine picks the asset loader and initializes the GPU when it is
 * preferred. It then builds the image source service and starts the stopwatch that supplies every
 * timestamp. Play launches the Run coroutine, which creates the tasks, starts the source and
 * loops: it copies each frame into a TextureFrame, builds images and dispatches them according to
 * the running mode. In live-stream mode the callbacks queue results on the controllers, keyed by
 * the submit timestamp, and a copy of each frame is stored in _timedTextures under that same key.
 * LateUpdate syncs the controllers against that map and evicts old textures into a small pool.
 * Stop tears down tasks, pools and textures, so every Play rebuilds them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Mediapipe;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;
using Mediapipe.Tasks.Vision.FaceLandmarker;
using Mediapipe.Tasks.Vision.HolisticLandmarker;
using Mediapipe.Tasks.Vision.ImageSegmenter;
using Mediapipe.Tasks.Vision.PoseLandmarker;
using Mediapipe.Unity;
using Mediapipe.Unity.Experimental;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using VelvoVo.ZenneLor.Contracts.AR;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace VelvoVo.ZenneLor.AR
{
    [DisallowMultipleComponent]
    public sealed class ArSessionController : MonoBehaviour, IArSessionController
    {
        /// <summary>
        /// Started only at the end of Start; until then GetCurrentTimestampMillisec returns -1.
        /// </summary>
        readonly Stopwatch _stopwatch = new();
        /// <summary>
        /// Maps the millisecond timestamp of each live-stream submit to the frame copy sent with
        /// it, so a controller can find the matching image when its result for that timestamp
        /// arrives. Entries are added in Run and removed in LateUpdate or Stop.
        /// </summary>
        readonly Dictionary<long, Texture2D> _timedTextures = new();
        /// <summary>
        /// Textures evicted from _timedTextures and kept for reuse by AcquireTimedTexture. It holds
        /// at most MaxPooledTextures; further releases are destroyed.
        /// </summary>
        readonly Stack<Texture2D> _texturePool = new();
        /// <summary>
        /// Reused every LateUpdate so eviction does not allocate a new list each frame.
        /// </summary>
        readonly List<long> _textureEvictionScratch = new();
        /// <summary>
        /// Caps the reuse pool and also sets the eviction bounds in LateUpdate: trimming starts at
        /// 6 entries, and unprotected entries are cut back to 4.
        /// </summary>
        const int MaxPooledTextures = 6;

        [SerializeField] ArSettings _appSettings;
        [SerializeField] SegmentationController _segmentationController;
        [SerializeField] FaceController _faceController;
        [SerializeField] PoseController _poseController;
        [SerializeField] ShaderVariantCollection _shaderVariants;

        ICameraPreferences _cameraPreferences;
        IPipelinePreferences _pipelinePreferences;
        IArTuningPreferences _arTuningPreferences;
        ImageSourceService _imageSourceService;
        ResourceService _resourceService;
        /// <summary>
        /// Non-null while a Run coroutine is active; Play, Stop and SelectInferencePipeline use it
        /// to tell whether a session is running.
        /// </summary>
        Coroutine _coroutine;
        /// <summary>
        /// Built in Run only after the source is playing, because its size comes from the source
        /// texture; disposed and nulled in Stop.
        /// </summary>
        TextureFramePool _textureFramePool;
        bool _isPaused;
        /// <summary>
        /// Set after the first Run so later restarts (SelectCamera, pipeline switches) do not
        /// overwrite the camera the user picked.
        /// </summary>
        bool _defaultCameraApplied;
        /// <summary>
        /// Same one-shot rule for saved tuning: it is applied on the first Run only, so later calls
        /// to the setters are not overwritten on restart.
        /// </summary>
        bool _savedArTuningApplied;

        FaceLandmarker _faceTaskApi;
        ImageSegmenter _segmentationTaskApi;
        PoseLandmarker _poseTaskApi;
        HolisticLandmarker _holisticTaskApi;

        ArProfiler _profiler;
        /// <summary>
        /// Wins over _appSettings.Pipeline when set. SelectInferencePipeline sets it; Run fills it
        /// from saved preferences only while it is still null.
        /// </summary>
        ArSettings.InferencePipeline? _pipelineOverride;

        /// <summary>
        /// Timestamps last returned by each controller's SyncResults. LateUpdate never evicts
        /// textures stored under these keys, because the controllers may still be showing them.
        /// </summary>
        long _lastPose;
        long _lastFace;
        long _lastSegment;
        /// <summary>
        /// Frames submitted since the last Stop. Run takes it modulo the pose and segmentation
        /// intervals to throttle those two tasks.
        /// </summary>
        int _frameIndex;

        /// <summary>
        /// Raised only from the separate-graph live-stream callbacks, after the controller has
        /// queued the result. The holistic path and the IMAGE/VIDEO paths raise none of these
        /// events.
        /// </summary>
        public event System.Action<PoseLandmarkerResult, Image, long> OnPoseRecognitionResult;
        public event System.Action<FaceLandmarkerResult, Image, long> OnFaceRecognitionResult;
        public event System.Action<ImageSegmenterResult, Image, long> OnSegmentationRecognitionResult;

        public FaceController FaceController => _faceController;
        public PoseController PoseController => _poseController;
        public SegmentationController SegmentationController => _segmentationController;

        /// <summary>
        /// All three arguments may be null; every later use goes through a null-conditional call.
        /// To take effect they must be set before the first Run.
        /// </summary>
        public void Initialize(ICameraPreferences cameraPreferences, IPipelinePreferences pipelinePreferences, IArTuningPreferences arTuningPreferences)
        {
            _cameraPreferences = cameraPreferences;
            _pipelinePreferences = pipelinePreferences;
            _arTuningPreferences = arTuningPreferences;
        }

        /// <summary>
        /// Applied directly to the controller. If saved tuning holds a value, ApplySavedArTuning on
        /// the first Run overwrites a value set here earlier.
        /// </summary>
        public void SetPoseSmoothingFactor(float value) { _poseController.SmoothingFactor = value; }

        public void SetBodyMaterialThreshold(float value) { _segmentationController.MaskThreshold = value; }

        /// <summary>
        /// Unity runs this as a coroutine. The stopwatch starts only after loading and shader
        /// warm-up finish, so timestamps stay -1 until then.
        /// </summary>
        IEnumerator Start()
        {
            yield return InitializeAr();

            if (_shaderVariants != null)
            {
                _shaderVariants.WarmUp();
                // Yields one frame after the warm-up before the clock starts.
                yield return null;
            }

            _stopwatch.Start();
        }

        /// <summary>
        /// Chooses the resource manager for the model files. The Local and unknown kinds log an
        /// error and end the coroutine, leaving _resourceService and _imageSourceService null.
        /// </summary>
        IEnumerator InitializeAr()
        {
            switch (_appSettings.AssetLoaderType)
            {
                case ArSettings.AssetLoaderKind.AssetBundle:
                {
                    _resourceService = new ResourceService(new AssetBundleResourceManager("mediapipe", "Cache"));
                    break;
                }
                case ArSettings.AssetLoaderKind.StreamingAssets:
                {
                    _resourceService = new ResourceService(new StreamingAssetsResourceManager());
                    break;
                }
                case ArSettings.AssetLoaderKind.Local:
                {
                    Debug.LogError("LocalResourceManager is only supported in the Unity Editor.");
                    yield break;
                }
                default:
                    Debug.LogError($"Unknown AssetLoaderType: {_appSettings.AssetLoaderType}");
                    yield break;
            }

            DecideInferenceMode();

            // GPU setup happens only when GPU mode is preferred. If it fails, only a warning is
            // logged; Run later checks GpuManager.GpuResources before taking the GPU path.
            if (_appSettings.PreferableInferenceMode == InferenceMode.GPU)
            {
                Debug.Log("Initializing GPU resources...");
                yield return GpuManager.Initialize();

                if (!GpuManager.IsInitialized)
                {
                    Debug.LogWarning("GPU not available, falling back to CPU.");
                }
            }

            // All three sources are built up front; Switch decides which one becomes
            // CurrentSource.
            _imageSourceService = new ImageSourceService(
                _appSettings.BuildWebCamSource(),
                _appSettings.BuildStaticImageSource(),
                _appSettings.BuildVideoSource());

            _imageSourceService.Switch(_appSettings.DefaultImageSource);
        }

        void DecideInferenceMode()
        {
        }

        /// <summary>
        /// Always starts a fresh session. Any running one is torn down by Stop first (tasks closed,
        /// textures destroyed), and the pause flag is cleared.
        /// </summary>
        public void Play()
        {
            if (_coroutine != null)
            {
                Stop();
            }

            _isPaused = false;
            _coroutine = StartCoroutine(Run());
        }

        /// <summary>
        /// Run checks this flag at the top of each loop iteration and waits until Resume clears it.
        /// Results already submitted can still arrive through the callbacks.
        /// </summary>
        public void Pause() => _isPaused = true;

        public void Resume() => _isPaused = false;

        /// <summary>
        /// The coroutine is stopped before the tasks are closed so the loop cannot submit to a
        /// closed task. Stored frame copies and pooled textures are destroyed, the frame index is
        /// reset so throttling restarts at frame 0, and the profiler is flushed.
        /// </summary>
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

            // Run calls InitMask again on the next Play.
            _segmentationController.DestroyMask();
            _textureFramePool?.Dispose();
            _textureFramePool = null;
            foreach (var t in _timedTextures)
            {
                Destroy(t.Value);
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

        /// <summary>
        /// Restarts the session with the device at this index on the current source. Because
        /// _defaultCameraApplied is already true, the restarted Run keeps this choice instead of
        /// reapplying the default.
        /// </summary>
        public void SelectCamera(int index)
        {
            Stop();
            _imageSourceService?.CurrentSource?.SelectSource(index);
            Play();
        }

        /// <summary>
        /// Only changes CurrentSource. Run holds the source it started with in a local variable, so
        /// the switch takes effect at the next Play. Unmapped values throw ArgumentException.
        /// </summary>
        public void SelectImageSource(ImageSourceTypeDto type)
        {
            var sourceType = type switch
            {
                ImageSourceTypeDto.WebCam => ImageSourceType.WebCam,
                ImageSourceTypeDto.Video => ImageSourceType.Video,
                ImageSourceTypeDto.StaticImage => ImageSourceType.StaticImage,
                _ => throw new System.ArgumentException($"Unsupported image source type: {type}")
            };
            _imageSourceService.Switch(sourceType);
        }

        /// <summary>
        /// Selecting the pipeline already in use does nothing. Otherwise the new pipeline is stored
        /// and, if a session is running, Play restarts it so the matching tasks are created; if
        /// none is running it applies at the next Play.
        /// </summary>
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

        static ArSettings.InferencePipeline MapPipeline(InferencePipelineDto pipeline)
        {
            return pipeline switch
            {
                InferencePipelineDto.SeparateGraphs => ArSettings.InferencePipeline.SeparateGraphs,
                InferencePipelineDto.Holistic => ArSettings.InferencePipeline.Holistic,
                _ => throw new System.ArgumentException($"Unsupported inference pipeline: {pipeline}")
            };
        }

        /// <summary>
        /// An override set at runtime or loaded from preferences takes precedence over the
        /// serialized setting.
        /// </summary>
        ArSettings.InferencePipeline ActivePipeline => _pipelineOverride ?? _appSettings.Pipeline;

        /// <summary>
        /// One session: create the tasks for the active pipeline, start the source, set up the
        /// controllers, then loop forever reading frames and dispatching them until Stop ends the
        /// coroutine or a readback fails.
        /// </summary>
        IEnumerator Run()
        {
            // Saved preferences are read only while no override exists; once one is set, here or
            // via SelectInferencePipeline, later Runs keep it.
            if (_pipelineOverride == null)
            {
                var configuredPipeline = _pipelinePreferences?.GetPipeline();
                if (configuredPipeline.HasValue)
                {
                    _pipelineOverride = MapPipeline(configuredPipeline.Value);
                }
            }

            // Result callbacks are passed only in live-stream mode; IMAGE and VIDEO use the
            // synchronous TryDetect calls and get null callbacks.
            var isLiveStreamMode = _appSettings.RunningMode == Mediapipe.Tasks.Vision.Core.RunningMode.LIVE_STREAM;

            if (ActivePipeline == ArSettings.InferencePipeline.Holistic)
            {
                // The model asset must be prepared before CreateFromOptions can load it.
                yield return _resourceService.PrepareAssetAsync(_appSettings.HolisticModelPath);
                var holisticOptions = GetHolisticLandmarkerOptions(isLiveStreamMode ? OnHolisticDetectionOutput : null);
                _holisticTaskApi = HolisticLandmarker.CreateFromOptions(holisticOptions, GpuManager.GpuResources);
            }
            else
            {
                yield return _resourceService.PrepareAssetAsync(_appSettings.FaceLandmarkerModelPath);
                yield return _resourceService.PrepareAssetAsync(_appSettings.SegmentationModelPath);
                yield return _resourceService.PrepareAssetAsync(_appSettings.PoseModelPath);

                var faceOptions = GetFaceLandmarkerOptions(isLiveStreamMode ? OnFaceLandmarkDetectionOutput : null);
                var segmentationOptions = GetSegmentationOptions(isLiveStreamMode ? OnSegmentationOutput : null);
                var poseOptions = GetPoseLandmarkerOptions(isLiveStreamMode ? OnPoseDetectionOutput : null);

                _faceTaskApi = FaceLandmarker.CreateFromOptions(faceOptions, GpuManager.GpuResources);
                _poseTaskApi = PoseLandmarker.CreateFromOptions(poseOptions, GpuManager.GpuResources);
                _segmentationTaskApi = ImageSegmenter.CreateFromOptions(segmentationOptions, GpuManager.GpuResources);
            }

            var imageSource = _imageSourceService.CurrentSource;

            if (!_defaultCameraApplied)
            {
                SetDefaultCamera();
                _defaultCameraApplied = true;
            }

            if (!_savedArTuningApplied)
            {
                ApplySavedArTuning();
                _savedArTuningApplied = true;
            }

            // Waits for the source to start; if it still is not prepared, the session ends and no
            // tasks receive frames.
            yield return imageSource.Play();

            if (!imageSource.isPrepared)
            {
                Debug.LogError("Failed to start ImageSource, exiting...");
                yield break;
            }

            // NOTE: The texture frame pool must be created after ImageSource.Play(), because the texture
            //       of WebCamTexture is not available until it starts.
            _textureFramePool = new TextureFramePool(
                imageSource.textureWidth,
                imageSource.textureHeight,
                TextureFormat.RGBA32,
                5);

            // Every controller gets the source texture size and is marked as not mirrored, the
            // default of SetupMeshController.
            SetupMeshController(_faceController, imageSource);
            SetupMeshController(_poseController, imageSource);
            SetupMeshController(_segmentationController, imageSource);

            _segmentationController.InitMask();
            _segmentationController.SelectMask(0);

            // The source rotation is passed to each separate-graph call; the holistic calls take
            // no processing options.
            var options = imageSource.GetTransformationOptions();
            var imageProcessingOptions = new ImageProcessingOptions(rotationDegrees: (int)options.rotationAngle);

            // The lambda reads the variable req, not a copy, so each new readback assigned below
            // is what this single reused WaitUntil waits for.
            var req = default(AsyncGPUReadbackRequest);
            var reqWaitUntil = new WaitUntil(() => req.done);
            var reqWhileWaiting = new WaitWhile(() => _isPaused);
            // Allocated once and refilled by ref on each IMAGE or VIDEO face detection.
            var faceTextureResult = FaceLandmarkerResult.Alloc(_appSettings.NumFaces);
            // The GPU path is used only on OpenGL ES 3 with GPU resources present; otherwise
            // frames are read back to the CPU. The GL context stays in use for the whole loop.
            var isGpuDriven = SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLES3 && GpuManager.GpuResources != null;
            using var glContext = isGpuDriven ? GpuManager.GetGlContext() : null;

            // The label records which pipeline the report describes.
            _profiler = _appSettings.EnableProfiling
                ? new ArProfiler(ActivePipeline == ArSettings.InferencePipeline.Holistic ? "Holistic" : "Separate", _appSettings.ProfilingReportInterval)
                : null;

            var isHolistic = ActivePipeline == ArSettings.InferencePipeline.Holistic;
            var runningMode = _appSettings.RunningMode;
            var holisticResult = default(HolisticLandmarkerResult);

            while (true)
            {
                if (_isPaused)
                {
                    yield return reqWhileWaiting;
                }

                // All five pooled frames are busy: wait until the end of this frame and try again.
                if (!_textureFramePool.TryGetTextureFrame(out var textureFrame))
                {
                    yield return new WaitForEndOfFrame();
                    continue;
                }

                var isLiveStream = runningMode == Mediapipe.Tasks.Vision.Core.RunningMode.LIVE_STREAM;
                // Segmentation and pose run only on frames whose index is a multiple of their
                // interval; for example, an interval of 3 runs them on frames 0, 3 and 6, while
                // face runs on every frame. The intervals must be at least 1, or the modulo
                // throws. Outside live-stream mode both flags are false.
                var runSegmentation = !isHolistic && isLiveStream && _frameIndex % _appSettings.SegmentationInferenceInterval == 0;
                var runPose = !isHolistic && isLiveStream && _frameIndex % _appSettings.PoseInferenceInterval == 0;

                Image image = null;
                Image segmentationImage = null;
                Image poseImage = null;
                Texture2D pooledTexture = null;

                // Each task that runs gets its own Image built from the same frame.
                if (isGpuDriven)
                {
                    yield return new WaitForEndOfFrame();
                    textureFrame.ReadTextureOnGPU(imageSource.GetCurrentTexture(), options.flipHorizontally, options.flipVertically);
                    image = textureFrame.BuildGPUImage(glContext);
                    if (runSegmentation) segmentationImage = textureFrame.BuildGPUImage(glContext);
                    if (runPose) poseImage = textureFrame.BuildGPUImage(glContext);
                    if (isLiveStream)
                    {
                        // Keeps a copy of the frame for drawing when the results come back. A
                        // scale of -1 with an offset of 1 mirrors that axis, so u becomes 1 - u
                        // and the copy matches the flips applied for inference.
                        pooledTexture = AcquireTimedTexture(imageSource.textureWidth, imageSource.textureHeight);
                        var copyTarget = RenderTexture.GetTemporary(imageSource.textureWidth, imageSource.textureHeight, 0, RenderTextureFormat.ARGB32);
                        Graphics.Blit(imageSource.GetCurrentTexture(), copyTarget,
                            new Vector2(options.flipHorizontally ? -1 : 1, options.flipVertically ? -1 : 1),
                            new Vector2(options.flipHorizontally ? 1 : 0, options.flipVertically ? 1 : 0));
                        // Copies GPU-side into the pooled Texture2D, then returns the temporary
                        // render texture.
                        Graphics.CopyTexture(copyTarget, 0, 0, pooledTexture, 0, 0);
                        RenderTexture.ReleaseTemporary(copyTarget);
                    }
                }
                else
                {
                    // CPU path: start an async readback and wait on the shared WaitUntil. A failed
                    // readback breaks the loop and ends the session.
                    req = textureFrame.ReadTextureAsync(imageSource.GetCurrentTexture(), options.flipHorizontally, options.flipVertically);
                    yield return reqWaitUntil;

                    if (req.hasError)
                    {
                        Debug.LogError("Failed to read texture from the image source, exiting...");
                        break;
                    }

                    image = textureFrame.BuildCPUImage();
                    if (runSegmentation) segmentationImage = textureFrame.BuildCPUImage();
                    if (runPose) poseImage = textureFrame.BuildCPUImage();
                    if (isLiveStream)
                    {
                        pooledTexture = AcquireTimedTexture(imageSource.textureWidth, imageSource.textureHeight);
                        // Uploads the read pixels into the frame copy; Apply(false) skips mipmap
                        // generation.
                        pooledTexture.SetPixels32(textureFrame.GetPixels32());
                        pooledTexture.Apply(false);
                    }
                    // The frame goes back to the pool once all its Images have been built.
                    textureFrame.Release();
                }

                // The key that ties together the detect call, its callback and the stored frame
                // copy.
                long startTime;
                if (isHolistic)
                {
                    // In IMAGE and VIDEO modes the holistic result is split straight into the
                    // controllers' queues, the same way the live-stream callback does it.
                    startTime = GetCurrentTimestampMillisec();
                    switch (runningMode)
                    {
                        case Mediapipe.Tasks.Vision.Core.RunningMode.IMAGE:
                            if (_holisticTaskApi.TryDetect(image, ref holisticResult))
                            {
                                SplitHolisticResult(in holisticResult, startTime);
                            }
                            break;
                        case Mediapipe.Tasks.Vision.Core.RunningMode.VIDEO:
                            if (_holisticTaskApi.TryDetectForVideo(image, startTime, ref holisticResult))
                            {
                                SplitHolisticResult(in holisticResult, startTime);
                            }
                            break;
                        case Mediapipe.Tasks.Vision.Core.RunningMode.LIVE_STREAM:
                            _holisticTaskApi.DetectAsync(image, startTime);
                            // Stored under the same timestamp the callback will report.
                            _timedTextures[startTime] = pooledTexture;
                            break;
                    }
                }
                else
                {
                    switch (runningMode)
                    {
                        case Mediapipe.Tasks.Vision.Core.RunningMode.IMAGE:
                            // Synchronous face result drawn at once. A failed detection draws the
                            // default result so the previous face does not stay on screen.
                            if (_faceTaskApi.TryDetect(image, imageProcessingOptions, ref faceTextureResult))
                            {
                                _faceController.DrawNow(faceTextureResult);
                            }
                            else
                            {
                                _faceController.DrawNow(default);
                            }

                            break;
                        case Mediapipe.Tasks.Vision.Core.RunningMode.VIDEO:
                            if (_faceTaskApi.TryDetectForVideo(image, GetCurrentTimestampMillisec(), imageProcessingOptions, ref faceTextureResult))
                            {
                                _faceController.DrawNow(faceTextureResult);
                            }
                            else
                            {
                                _faceController.DrawNow(default);
                            }

                            break;
                        case Mediapipe.Tasks.Vision.Core.RunningMode.LIVE_STREAM:
                            // One timestamp serves face, segmentation and pose, so a single frame
                            // copy in _timedTextures matches all three callbacks.
                            startTime = GetCurrentTimestampMillisec();
                            _faceTaskApi.DetectAsync(image, startTime, imageProcessingOptions);
                            if (runSegmentation)
                                _segmentationTaskApi.SegmentAsync(segmentationImage, startTime, imageProcessingOptions);
                            if (runPose)
                                _poseTaskApi.DetectAsync(poseImage, startTime, imageProcessingOptions);
                            _timedTextures[startTime] = pooledTexture;
                            break;
                    }
                }

                // Counts frames in every mode, but only live-stream mode reads it for throttling.
                _frameIndex += 1;

                if (isLiveStream)
                {
                    // Only asynchronous submits are counted, to pair with the latency recorded in
                    // the callbacks.
                    _profiler?.RecordSubmit();
                }
            }
        }

        /// <summary>
        /// Passes each controller the timestamp it last synced and stores the one it returns. Face
        /// and segmentation also get the timestamp-to-texture map to find their frame. After that,
        /// frame copies beyond the cap are trimmed.
        /// </summary>
        void LateUpdate()
        {
            _lastPose = _poseController.SyncResults(_lastPose);
            _lastFace = _faceController.SyncResults(_lastFace, _timedTextures);
            _lastSegment = _segmentationController.SyncResults(_lastSegment, _timedTextures);

            _profiler?.Tick();

            // Five or fewer stored frames need no trimming.
            if (_timedTextures.Count <= MaxPooledTextures - 1)
            {
                return;
            }

            // Only keys not currently referenced by any controller can be evicted.
            _textureEvictionScratch.Clear();
            foreach (var key in _timedTextures.Keys)
            {
                if (key != _lastPose && key != _lastFace && key != _lastSegment)
                {
                    _textureEvictionScratch.Add(key);
                }
            }

            // Ascending order puts the oldest timestamps first, so those are evicted first.
            _textureEvictionScratch.Sort();
            // Cuts the unprotected entries down to 4. Example: 8 entries with 2 protected leave 6
            // candidates, so 6 - 4 = 2 of the oldest are removed. With 4 or fewer candidates the
            // count is zero or negative and nothing is removed.
            var removeCount = _textureEvictionScratch.Count - (MaxPooledTextures - 2);
            for (var i = 0; i < removeCount; i++)
            {
                var key = _textureEvictionScratch[i];
                // The evicted texture goes back to the pool, or is destroyed if the pool is full.
                var texture = _timedTextures[key];
                ReleaseTimedTexture(texture);
                _timedTextures.Remove(key);
            }
        }

        /// <summary>
        /// Live-stream callback. It records latency as the current time minus the submit timestamp,
        /// queues the result on the controller under that timestamp, then notifies listeners.
        /// </summary>
        void OnFaceLandmarkDetectionOutput(FaceLandmarkerResult result, Image image, long timestamp)
        {
            _profiler?.RecordResult("face", GetCurrentTimestampMillisec() - timestamp);
            _faceController.DrawLater(result, timestamp);
            OnFaceRecognitionResult?.Invoke(result, image, timestamp);
        }

        void OnPoseDetectionOutput(PoseLandmarkerResult result, Image image, long timestamp)
        {
            _profiler?.RecordResult("pose", GetCurrentTimestampMillisec() - timestamp);
            _poseController.DrawLater(result, timestamp);
            OnPoseRecognitionResult?.Invoke(result, image, timestamp);
        }

        void OnSegmentationOutput(ImageSegmenterResult result, Image image, long timestamp)
        {
            _profiler?.RecordResult("seg", GetCurrentTimestampMillisec() - timestamp);
            _segmentationController.DrawLater(result, timestamp);
            OnSegmentationRecognitionResult?.Invoke(result, image, timestamp);
        }

        /// <summary>
        /// Records latency and splits the result; unlike the separate callbacks, it raises no
        /// public event.
        /// </summary>
        void OnHolisticDetectionOutput(in HolisticLandmarkerResult result, Image image, long timestamp)
        {
            _profiler?.RecordResult("holistic", GetCurrentTimestampMillisec() - timestamp);
            SplitHolisticResult(in result, timestamp);
        }

        /// <summary>
        /// Sends each part of the holistic result to its controller under the same timestamp, so
        /// one frame copy matches all three.
        /// </summary>
        void SplitHolisticResult(in HolisticLandmarkerResult result, long timestamp)
        {
            _faceController.DrawLater(result.faceLandmarks, result.faceBlendshapes, timestamp);
            _poseController.DrawLater(result.poseLandmarks, timestamp);
            _segmentationController.DrawLater(result.segmentationMask, timestamp);
        }

        /// <summary>
        /// Returns -1 until Start starts the stopwatch. Otherwise it divides elapsed ticks by
        /// TimeSpan.TicksPerMillisecond and truncates; for example, 25,000 ticks give 2.
        /// </summary>
        long GetCurrentTimestampMillisec()
        {
            if (!_stopwatch.IsRunning)
            {
                return -1;
            }

            return _stopwatch.ElapsedTicks / System.TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Pops pooled textures until one matches the requested size, destroying any that do not.
        /// For example, after the source changes from 640x480 to 1280x720, every older texture is
        /// destroyed and a new one is created. Destroyed entries compare equal to null in Unity and
        /// are skipped.
        /// </summary>
        Texture2D AcquireTimedTexture(int width, int height)
        {
            while (_texturePool.Count > 0)
            {
                var candidate = _texturePool.Pop();
                if (candidate != null && candidate.width == width && candidate.height == height)
                {
                    return candidate;
                }

                if (candidate != null)
                {
                    Destroy(candidate);
                }
            }

            return new Texture2D(width, height);
        }

        /// <summary>
        /// Null textures are ignored. Once the pool holds MaxPooledTextures, further textures are
        /// destroyed instead of pooled.
        /// </summary>
        void ReleaseTimedTexture(Texture2D texture)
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

        static readonly ProfilerMarker s_buildImagesMarker = new("ArSession.BuildImages");
        static readonly ProfilerMarker s_dispatchMarker = new("ArSession.Dispatch");

        /// <summary>
        /// Gives the controller the source texture size and the mirrored flag, which defaults to
        /// false.
        /// </summary>
        static void SetupMeshController<T>(MeshGenerationController<T> meshController, ImageSource imageSource, bool expectedToBeMirrored = false) where T : LandmarkProcessing
        {
            meshController.isMirrored = expectedToBeMirrored;
            meshController.imageSize = new Vector2Int(imageSource.textureWidth, imageSource.textureHeight);
        }

        /// <summary>
        /// Each options builder uses the CPU delegate, the model path and the running mode from
        /// settings. The callback is non-null only when Run is in live-stream mode.
        /// </summary>
        PoseLandmarkerOptions GetPoseLandmarkerOptions(PoseLandmarkerOptions.ResultCallback resultCallback = null)
        {
            return new PoseLandmarkerOptions(
                new BaseOptions(BaseOptions.Delegate.CPU, _appSettings.PoseModelPath),
                _appSettings.RunningMode,
                _appSettings.NumFaces,
                _appSettings.MinPoseDetectionConfidence,
                _appSettings.MinPosePresenceConfidence,
                outputSegmentationMasks: _appSettings.OutputSegmentation,
                resultCallback: resultCallback);
        }

        FaceLandmarkerOptions GetFaceLandmarkerOptions(FaceLandmarkerOptions.ResultCallback resultCallback = null)
        {
            return new FaceLandmarkerOptions(
                new BaseOptions(BaseOptions.Delegate.CPU, _appSettings.FaceLandmarkerModelPath),
                _appSettings.RunningMode,
                _appSettings.NumFaces,
                _appSettings.MinFaceDetectionConfidence,
                _appSettings.MinFacePresenceConfidence,
                _appSettings.MinFaceTrackingConfidence,
                _appSettings.OutputFaceBlendshapes,
                _appSettings.OutputFacialTransformationMatrixes,
                resultCallback);
        }

        ImageSegmenterOptions GetSegmentationOptions(ImageSegmenterOptions.ResultCallback resultCallback = null)
        {
            return new ImageSegmenterOptions(
                new BaseOptions(BaseOptions.Delegate.CPU, _appSettings.SegmentationModelPath),
                _appSettings.RunningMode,
                outputConfidenceMasks: _appSettings.OutputConfidenceMasks,
                outputCategoryMask: _appSettings.OutputCategoryMask,
                resultCallback: resultCallback);
        }

        HolisticLandmarkerOptions GetHolisticLandmarkerOptions(HolisticLandmarkerOptions.ResultCallback resultCallback = null)
        {
            return new HolisticLandmarkerOptions(
                new BaseOptions(BaseOptions.Delegate.CPU, _appSettings.HolisticModelPath),
                _appSettings.RunningMode,
                _appSettings.MinHolisticFaceDetectionConfidence,
                _appSettings.MinHolisticFaceSuppressionThreshold,
                _appSettings.MinHolisticFaceLandmarksConfidence,
                _appSettings.MinHolisticPoseDetectionConfidence,
                _appSettings.MinHolisticPoseSuppressionThreshold,
                _appSettings.MinHolisticPoseLandmarksConfidence,
                _appSettings.MinHolisticHandLandmarksConfidence,
                _appSettings.OutputHolisticFaceBlendshapes,
                _appSettings.OutputHolisticSegmentationMask,
                resultCallback);
        }

        /// <summary>
        /// Applies each saved value only when the preference returns one; otherwise the controller
        /// keeps its current value.
        /// </summary>
        void ApplySavedArTuning()
        {
            var smoothing = _arTuningPreferences?.GetSmoothingFactor();
            if (smoothing.HasValue)
            {
                _poseController.SmoothingFactor = smoothing.Value;
            }

            var bodyThreshold = _arTuningPreferences?.GetBodyMaterialThreshold();
            if (bodyThreshold.HasValue)
            {
                _segmentationController.MaskThreshold = bodyThreshold.Value;
            }
        }

        /// <summary>
        /// First selects the first device not flagged as an output camera; if none exists, it
        /// returns without consulting preferences. Then a saved name, if any device has it,
        /// replaces that choice without the output check. Example: devices [A(output), B, C] with
        /// "C" saved select index 1, then index 2.
        /// </summary>
        void SetDefaultCamera()
        {
            var devices = WebCamTexture.devices;
            var firstInputCameraIndex = -1;
            for (var index = 0; index < devices.Length; index++)
            {
                if (!_appSettings.IsOutputCamera(devices[index].name))
                {
                    firstInputCameraIndex = index;
                    break;
                }
            }

            if (firstInputCameraIndex == -1)
            {
                return;
            }

            _imageSourceService.CurrentSource.SelectSource(firstInputCameraIndex);

            var configuredDefaultCamera = _cameraPreferences?.GetDefaultCamera();
            if (configuredDefaultCamera == null)
            {
                return;
            }

            for (var index = 0; index < devices.Length; index++)
            {
                if (devices[index].name == configuredDefaultCamera)
                {
                    _imageSourceService.CurrentSource.SelectSource(index);
                    return;
                }
            }
        }

        /// <summary>
        /// Device names in device order, with output cameras left out.
        /// </summary>
        public IReadOnlyList<string> GetAvailableInputCameraNames()
        {
            var names = new List<string>();
            var devices = WebCamTexture.devices;
            for (var index = 0; index < devices.Length; index++)
            {
                if (!_appSettings.IsOutputCamera(devices[index].name))
                {
                    names.Add(devices[index].name);
                }
            }

            return names;
        }

        /// <summary>
        /// Releases the GPU resources shared by all tasks when the application exits.
        /// </summary>
        void OnApplicationQuit()
        {
            GpuManager.Shutdown();
        }
    }
}
