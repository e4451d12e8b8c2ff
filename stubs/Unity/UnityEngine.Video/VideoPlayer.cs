// Stand-in for Unity's UnityEngine.Video.VideoPlayer (Unity is not on this machine). No video decoder here:
// Prepare reports an error for a missing file and otherwise completes with no picture size; nothing is drawn.
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;

        public event FrameReadyEventHandler frameReady;

        public event ErrorEventHandler errorReceived;

        public VideoSource source { get; set; }

        public string url { get; set; }

        public VideoRenderMode renderMode { get; set; }

        public RenderTexture targetTexture { get; set; }

        public VideoAudioOutputMode audioOutputMode { get; set; }

        public bool isLooping { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool skipOnDrop { get; set; } = true;

        public bool waitForFirstFrame { get; set; } = true;

        public bool sendFrameReadyEvents { get; set; }

        public uint width { get; private set; }

        public uint height { get; private set; }

        public void Prepare()
        {
            Player.Post(() =>
            {
                if (!File.Exists(url))
                {
                    errorReceived?.Invoke(this, $"Cannot read file {url}");
                    return;
                }
                prepareCompleted?.Invoke(this);
            });
        }

        public void Play()
        {
            Player.Post(() =>
            {
                if (sendFrameReadyEvents)
                {
                    frameReady?.Invoke(this, 0);
                }
            });
        }
    }

    public enum VideoSource
    {
        Url = 1
    }

    public enum VideoRenderMode
    {
        RenderTexture = 2
    }

    public enum VideoAudioOutputMode
    {
        None = 0
    }
}
