using System.Collections.Concurrent;
using VelvoVo.ZenneLor.Contracts.Files;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Files
{
    /// <summary>
    /// Files dropped onto the app. Not available on this platform: nothing is
    /// queued, and the file picker is the way in.
    /// </summary>
    public sealed class NativeFileDropSource : IFileDropSource, System.IDisposable
    {
        /// <summary>
        /// Bounded, so a burst of drops can't grow the queue without end: the
        /// oldest go first.
        /// </summary>
        private const int MaxQueuedPaths = 16;

        private readonly ILogger _logger;

        public bool TryDequeueDrop(out FileDropDto drop) => _dropped.TryDequeue(out drop);

        public void Clear()
        {
            while (_dropped.TryDequeue(out _)) { }
        }

        private void Enqueue(string path, float x, float y)
        {
            if (string.IsNullOrEmpty(path)) return;
            _dropped.Enqueue(new FileDropDto { path = path, x = x, y = y });
            while (_dropped.Count > MaxQueuedPaths && _dropped.TryDequeue(out _)) { }
        }

        public bool IsSupported => false;

        private readonly ConcurrentQueue<FileDropDto> _dropped = new ConcurrentQueue<FileDropDto>();

        public NativeFileDropSource(ILogger logger)
        {
            _logger = logger;
            _logger.Log("[FileDrop] File drops are not available on this platform; the file picker is the way in.");
        }

        public void Dispose() { }
    }
}
