using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using UnityEngine;
using UnityEngine.Video;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Media
{
    /// <summary>
    /// Opens a video file for frame-by-frame use: waits for the player to report
    /// its picture size, makes a <see cref="RenderTexture"/> of that size, aims the
    /// player at it, and lets it run until the first frame has landed in it.
    ///
    /// <para>Preparing and the first frame each get their own upper bound, as
    /// "prepared" can take seconds for a long or high-resolution file.</para>
    ///
    /// <para>The event subscriptions are removed on every exit path, because the
    /// caller keeps the player afterwards and a stray handler firing later would
    /// complete a dead attempt's tasks.</para>
    /// </summary>
    internal static class VideoFile
    {
        /// <summary>How long prepare and the first frame each get before we give up.</summary>
        private const int TimeoutMilliseconds = 10000;

        /// <returns>
        /// The render texture on success — the caller owns it — or the reason it
        /// couldn't be opened, in which case this destroys the texture itself.
        /// </returns>
        public static async Task<Result<RenderTexture>> OpenAsync(VideoPlayer player, string path)
        {
            var prepared = new TaskCompletionSource<string>();
            var firstFrame = new TaskCompletionSource<string>();
            player.prepareCompleted += Prepared;
            player.frameReady += FrameReady;
            player.errorReceived += Error;

            RenderTexture texture = null;
            try
            {
                player.playOnAwake = false;
                player.source = VideoSource.Url;
                player.url = path;
                player.audioOutputMode = VideoAudioOutputMode.None;          // silent — this proves the footage opens, nothing more
                player.isLooping = true;
                player.skipOnDrop = true;
                player.waitForFirstFrame = true;                             // so the texture we show below has a picture in it
                player.renderMode = VideoRenderMode.RenderTexture;
                player.Prepare();

                var error = await WaitAsync(prepared.Task);
                if (error != null) return Result<RenderTexture>.Fail(error);
                if (player == null) return Result<RenderTexture>.Fail("The video's player is gone.");
                if (player.width == 0 || player.height == 0) return Result<RenderTexture>.Fail("The file has no picture.");

                texture = CreateTexture((int)player.width, (int)player.height);
                player.targetTexture = texture;
                player.sendFrameReadyEvents = true;                          // only now that something is listening for them
                player.Play();

                error = await WaitAsync(firstFrame.Task);
                if (error != null) return Result<RenderTexture>.Fail(error);
                if (player == null) return Result<RenderTexture>.Fail("The video's player is gone.");

                player.sendFrameReadyEvents = false;
                player.playOnAwake = true;

                var result = texture;
                texture = null;
                return Result<RenderTexture>.Ok(result);
            }
            finally
            {
                if (player != null)
                {
                    player.prepareCompleted -= Prepared;
                    player.frameReady -= FrameReady;
                    player.errorReceived -= Error;
                }
                if (texture != null)
                {
                    if (player != null) player.targetTexture = null;     // nothing may be left pointing at a texture we're about to destroy
                    UnityEngine.Object.Destroy(texture);
                }
            }

            void Prepared(VideoPlayer p) => prepared.TrySetResult(null);
            void FrameReady(VideoPlayer p, long frame) => firstFrame.TrySetResult(null);
            void Error(VideoPlayer p, string message) { prepared.TrySetResult(message); firstFrame.TrySetResult(message); }
        }

        /// <summary>Whatever comes first — the step's answer (<c>null</c> for success) or the timeout.</summary>
        private static async Task<string> WaitAsync(Task<string> step)
        {
            var winner = await Task.WhenAny(step, Task.Delay(TimeoutMilliseconds));
            return winner == step ? step.Result : "The video didn't open in time.";
        }

        /// <summary>
        /// A texture the size of the footage itself — nothing rescales it.
        /// Mips so the footage doesn't shimmer when it's seen at an angle; sRGB
        /// colour, as the footage is encoded.
        /// </summary>
        private static RenderTexture CreateTexture(int width, int height)
        {
            var texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "Video",
                useMipMap = true,
                autoGenerateMips = true,
                wrapMode = TextureWrapMode.Clamp,
            };
            texture.Create();
            return texture;
        }
    }
}
