// Stand-in for Unity's UnityEngine.Video.VideoPlayer (Unity is not on this machine). No video decoder here:
// Prepare reports an error for a missing file and otherwise completes with the picture size its container
// header gives (MP4/MOV `tkhd`, WebM PixelWidth/PixelHeight; none for anything else); nothing is drawn.
using System;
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

        /// <summary>
        /// renderMode, targetTexture, audioOutputMode, isLooping, playOnAwake and skipOnDrop are
        /// only stored, and nothing here reads them; Unity's player renders, outputs audio, loops,
        /// starts on enable and drops frames according to them.
        /// </summary>
        public VideoRenderMode renderMode { get; set; }

        public RenderTexture targetTexture { get; set; }

        public VideoAudioOutputMode audioOutputMode { get; set; }

        public bool isLooping { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool skipOnDrop { get; set; } = true;

        public bool waitForFirstFrame { get; set; } = true;

        public bool sendFrameReadyEvents { get; set; }

        /// <summary>
        /// Stays 0 when the container header gives no size, and also before Prepare completes;
        /// Unity fills it from the decoded video track.
        /// </summary>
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
                (width, height) = PictureSize(File.ReadAllBytes(url));
                prepareCompleted?.Invoke(this);
            });
        }

        /// <summary>
        /// Unlike Unity, Play neither prepares an unprepared player nor advances frames. It posts a
        /// single frameReady for frame 0, and only if sendFrameReadyEvents is set, and it never
        /// raises prepareCompleted.
        /// </summary>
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

        private static (uint, uint) PictureSize(byte[] file) =>
            file.Length >= 4 && BigEndian(file, 0, 4) == 0x1A45DFA3 ? WebmSize(file, 0, file.Length) : Mp4Size(file, 0, file.Length);

        // The first track header (in moov/trak boxes) with a picture: width and height are 16.16 fixed point.
        private static (uint, uint) Mp4Size(byte[] file, int start, int end)
        {
            for (int at = start; at + 8 <= end;)
            {
                ulong size = BigEndian(file, at, 4);
                int header = 8;
                if (size == 1 && at + 16 <= end)
                {
                    (size, header) = (BigEndian(file, at + 8, 8), 16);
                }
                else if (size == 0)
                {
                    size = (ulong)(end - at);
                }
                if (size < (ulong)header || size > (ulong)(end - at))
                {
                    break;
                }
                string type = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
                int body = at + header, stop = at + (int)size;
                (uint, uint) found = (0, 0);
                if (type is "moov" or "trak")
                {
                    found = Mp4Size(file, body, stop);
                }
                else if (type == "tkhd" && stop - body >= 84 && body + (file[body] == 1 ? 96 : 84) <= stop)
                {
                    int w = body + (file[body] == 1 ? 88 : 76);
                    found = ((uint)(BigEndian(file, w, 4) >> 16), (uint)(BigEndian(file, w + 4, 4) >> 16));
                }
                if (found.Item1 > 0 && found.Item2 > 0)
                {
                    return found;
                }
                at = stop;
            }
            return (0, 0);
        }

        // EBML: Segment > Tracks > TrackEntry > Video > PixelWidth, PixelHeight.
        private static (uint, uint) WebmSize(byte[] file, int start, int end)
        {
            ulong width = 0, height = 0;
            for (int at = start; at < end;)
            {
                if (!Vint(file, ref at, end, out ulong id, out _, keepMarker: true) || !Vint(file, ref at, end, out ulong size, out bool unknown, keepMarker: false))
                {
                    break;
                }
                int stop = unknown || size > (ulong)(end - at) ? end : at + (int)size;
                if (id is 0x18538067 or 0x1654AE6B or 0xAE or 0xE0)
                {
                    (uint, uint) found = WebmSize(file, at, stop);
                    if (found.Item1 > 0 && found.Item2 > 0)
                    {
                        return found;
                    }
                }
                else if (id == 0xB0 || id == 0xBA)
                {
                    ulong value = stop - at <= 8 ? BigEndian(file, at, stop - at) : 0;
                    (width, height) = id == 0xB0 ? (value, height) : (width, value);
                }
                at = stop;
            }
            return width > 0 && height > 0 ? ((uint)width, (uint)height) : (0, 0);
        }

        private static bool Vint(byte[] file, ref int at, int end, out ulong value, out bool unknown, bool keepMarker)
        {
            (value, unknown) = (0, false);
            int length = at < end && file[at] != 0 ? 8 - (int)Math.Log2(file[at]) : 0;
            if (length == 0 || at + length > end)
            {
                return false;
            }
            value = BigEndian(file, at, length);
            ulong marker = 1UL << (7 * length);
            if (!keepMarker)
            {
                value &= marker - 1;
                unknown = value == marker - 1;
            }
            at += length;
            return true;
        }

        private static ulong BigEndian(byte[] file, int at, int count)
        {
            ulong value = 0;
            for (int i = 0; i < count; i++)
            {
                value = value << 8 | file[at + i];
            }
            return value;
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
