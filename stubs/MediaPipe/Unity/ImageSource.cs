// Stand-in for the MediaPipe Unity plugin samples' image sources (Mediapipe.Unity.ImageSource, WebCamSource,
// StaticImageSource, VideoSource): where the frames handed to the tasks come from (MediaPipe is not on this machine).
using System.Collections;
using UnityEngine;
using UnityEngine.Video;

namespace Mediapipe.Unity
{
    public enum ImageSourceType
    {
        WebCamera = 0,
        Image = 1,
        Video = 2
    }

    public enum RotationAngle
    {
        Rotation0 = 0,
        Rotation90 = 90,
        Rotation180 = 180,
        Rotation270 = 270
    }

    public readonly struct ImageTransformationOptions
    {
        public readonly bool flipHorizontally;
        public readonly bool flipVertically;
        public readonly RotationAngle rotationAngle;

        internal ImageTransformationOptions(bool flipHorizontally, bool flipVertically, RotationAngle rotationAngle)
        {
            this.flipHorizontally = flipHorizontally;
            this.flipVertically = flipVertically;
            this.rotationAngle = rotationAngle;
        }
    }

    public abstract class ImageSource
    {
        public abstract bool isPrepared { get; }

        public int textureWidth => GetCurrentTexture() is Texture texture ? texture.width : 0;

        public int textureHeight => GetCurrentTexture() is Texture texture ? texture.height : 0;

        public abstract IEnumerator Play();

        public abstract void Stop();

        // Picks one of the source's devices; only the webcam has more than one.
        public virtual void SelectSource(int sourceId)
        {
        }

        public abstract Texture GetCurrentTexture();

        // Unity's rows run bottom-up and MediaPipe's top-down, so frames are read flipped vertically.
        public ImageTransformationOptions GetTransformationOptions() =>
            new ImageTransformationOptions(false, true, RotationAngle.Rotation0);
    }

    public sealed class WebCamSource : ImageSource
    {
        private readonly int _width;
        private readonly int _height;
        private int _deviceIndex;
        private WebCamTexture _texture;

        public WebCamSource(int width, int height)
        {
            _width = width;
            _height = height;
        }

        public override bool isPrepared => _texture != null && _texture.isPlaying;

        public override void SelectSource(int sourceId)
        {
            _deviceIndex = sourceId;
        }

        public override Texture GetCurrentTexture() => _texture;

        public override IEnumerator Play()
        {
            Stop();
            WebCamDevice[] devices = WebCamTexture.devices;
            if (_deviceIndex < 0 || _deviceIndex >= devices.Length)
            {
                Debug.LogWarning($"[MediaPipe] There is no webcam {_deviceIndex}: {devices.Length} attached.");
                yield break;
            }
            _texture = new WebCamTexture(devices[_deviceIndex].name, _width, _height);
            _texture.Play();
            // The stub waits only one frame after starting the camera, so isPrepared can turn true
            // before the texture reports the camera's real size; the plugin's WebCamSource goes on
            // waiting until the texture is wider than 16 pixels.
            yield return null;
        }

        public override void Stop()
        {
            if (_texture == null)
            {
                return;
            }
            _texture.Stop();
            Object.Destroy(_texture);
            _texture = null;
        }
    }

    public sealed class StaticImageSource : ImageSource
    {
        private readonly Texture _image;
        private bool _playing;

        public StaticImageSource(Texture image)
        {
            _image = image;
        }

        public override bool isPrepared => _playing;

        public override Texture GetCurrentTexture() => _image;

        public override IEnumerator Play()
        {
            _playing = _image != null;
            if (!_playing)
            {
                Debug.LogWarning("[MediaPipe] The static image source has no image.");
            }
            yield break;
        }

        public override void Stop()
        {
            _playing = false;
        }
    }

    // Plays a video file into a render texture; prepared once the player knows the picture's size.
    public sealed class VideoSource : ImageSource
    {
        private readonly string _url;
        private VideoPlayer _player;
        private RenderTexture _texture;

        public VideoSource(string url)
        {
            _url = url;
        }

        public override bool isPrepared => _texture != null;

        public override Texture GetCurrentTexture() => _texture;

        public override IEnumerator Play()
        {
            Stop();
            bool done = false;
            _player = new GameObject("Video Source").AddComponent<VideoPlayer>();
            _player.playOnAwake = false;
            _player.isLooping = true;
            _player.source = UnityEngine.Video.VideoSource.Url;
            _player.url = _url;
            _player.renderMode = VideoRenderMode.RenderTexture;
            _player.audioOutputMode = VideoAudioOutputMode.None;
            _player.prepareCompleted += _ => done = true;
            _player.errorReceived += (_, message) =>
            {
                Debug.LogWarning($"[MediaPipe] The video source can't play {_url}: {message}");
                done = true;
            };
            _player.Prepare();
            yield return new WaitUntil(() => done);

            if (_player.width == 0 || _player.height == 0)
            {
                yield break;
            }
            _texture = new RenderTexture((int)_player.width, (int)_player.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            _player.targetTexture = _texture;
            _player.Play();
        }

        public override void Stop()
        {
            if (_player != null)
            {
                Object.Destroy(_player.gameObject);
                _player = null;
            }
            if (_texture != null)
            {
                _texture.Release();
                _texture = null;
            }
        }
    }
}
