using System.Collections.Generic;

namespace VelvoVo.ZenneLor.AR
{
    // Results held back while the body mask for their frame is still being made, then drawn, oldest first, once a
    // mask at least as new is shown. Results arrive on MediaPipe's threads and are copied, since the task reuses
    // them after its callback; they are drawn on the render thread.
    internal sealed class HeldResults<T>
    {
        public delegate void Copy(in T source, ref T destination);

        public delegate void Draw(in T result, long timestamp);

        public delegate void Discard(in T result);

        private readonly Copy _copy;
        private readonly Draw _draw;
        private readonly Discard _discard;
        private readonly object _lock = new object();
        private readonly Queue<(T Result, long Timestamp)> _held = new Queue<(T Result, long Timestamp)>();
        private long _latestTimestamp = -1;

        // discard releases what a result holds when it is dropped without being drawn.
        public HeldResults(Copy copy, Draw draw, Discard discard = null)
        {
            _copy = copy;
            _draw = draw;
            _discard = discard;
        }

        // The newest timestamp held since the last Clear, or -1.
        public long LatestTimestamp
        {
            get
            {
                lock (_lock)
                {
                    return _latestTimestamp;
                }
            }
        }

        public void Hold(in T result, long timestamp)
        {
            T copy = default;
            _copy(result, ref copy);
            lock (_lock)
            {
                _held.Enqueue((copy, timestamp));
                if (timestamp > _latestTimestamp)
                {
                    _latestTimestamp = timestamp;
                }
            }
        }

        // Draws every held result up to the given timestamp.
        public void Release(long timestamp)
        {
            while (true)
            {
                (T Result, long Timestamp) next;
                lock (_lock)
                {
                    if (_held.Count == 0 || _held.Peek().Timestamp > timestamp)
                    {
                        return;
                    }
                    next = _held.Dequeue();
                }
                _draw(next.Result, next.Timestamp);
            }
        }

        public void Clear()
        {
            (T Result, long Timestamp)[] dropped;
            lock (_lock)
            {
                dropped = _held.ToArray();
                _held.Clear();
                _latestTimestamp = -1;
            }
            if (_discard != null)
            {
                foreach (var held in dropped)
                {
                    _discard(held.Result);
                }
            }
        }
    }
}
