using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace VelvoVo.ZenneLor.AR
{
  /// <summary>
  /// Answers one question: where does a model result's latency come from?
  ///
  /// Latency is result-stamp to presentation: the result's timestamp is stamped
  /// on the source frame, so it covers capture lag, readback, the queue, and
  /// inference together. Each report gives the submit rate and, per stream, the
  /// result rate with mean and max latency.
  ///
  /// Thread-safe: MediaPipe's callback threads record, the render thread
  /// reports.
  /// </summary>
  internal sealed class ArProfiler
  {
    readonly string _label;
    readonly double _reportIntervalSeconds;
    readonly Stopwatch _wall = Stopwatch.StartNew();

    double _windowStart;
    int _submitCount;
    readonly Dictionary<string, StreamStats> _streams = new Dictionary<string, StreamStats>();

    // A plain lock rather than a lock-free table: recording touches three fields
    // that have to move together or a report lands between halves of an update.
    readonly object _lock = new object();

    sealed class StreamStats
    {
      public int Count;
      public long LatencySumMs;
      public long LatencyMaxMs;
    }

    public ArProfiler(string label, float reportIntervalSeconds)
    {
      _label = label;
      // Never report more often than once a second.
      _reportIntervalSeconds = Mathf.Max(1, reportIntervalSeconds);
      _windowStart = _wall.Elapsed.TotalMilliseconds;
    }

    /// <summary>One frame handed to a model. The denominator for result rates: a
    /// stream that's dropping frames shows up as results coming back below it.</summary>
    public void RecordSubmit()
    {
      lock (_lock) _submitCount++;
    }

    /// <summary>
    /// One result back. latencyMs is now minus the source frame's timestamp;
    /// negative is clamped to zero because the two timestamps may come from
    /// clocks that don't agree, and a single negative sample would only muddy
    /// the mean.
    /// </summary>
    public void RecordResult(string stream, long latencyMs)
    {
      if (latencyMs < 0) latencyMs = 0;

      lock (_lock)
      {
        if (!_streams.TryGetValue(stream, out var stats))
        {
          stats = new StreamStats();
          _streams[stream] = stats;
        }

        stats.Count++;
        stats.LatencySumMs += latencyMs;
        if (latencyMs > stats.LatencyMaxMs) stats.LatencyMaxMs = latencyMs;
      }
    }

    /// <summary>Render thread, once per frame: rate-limits the report without
    /// the caller needing a timer of its own.</summary>
    public void Tick()
    {
      var nowMs = _wall.Elapsed.TotalMilliseconds;
      if (nowMs - _windowStart >= _reportIntervalSeconds * 1000.0)
        Flush(nowMs);
    }

    /// <summary>Flush now, without waiting out the window, so the final stretch
    /// of a measurement isn't lost.</summary>
    public void Flush() => Flush(_wall.Elapsed.TotalMilliseconds);

    void Flush(double nowMs)
    {
      string report;

      lock (_lock)
      {
        var elapsedSeconds = (nowMs - _windowStart) / 1000.0;
        if (elapsedSeconds <= 0) return;

        var sb = new System.Text.StringBuilder();
        sb.Append($"[ArProfiler] {_label} | submit {_submitCount / elapsedSeconds:0.0}/s");

        foreach (var kv in _streams)
        {
          var stats = kv.Value;
          var ratePerSecond = stats.Count / elapsedSeconds;
          var meanMs = stats.Count > 0 ? (double)stats.LatencySumMs / stats.Count : 0;
          sb.Append($" | {kv.Key}: {ratePerSecond:0.0}/s avg {meanMs:0}ms max {stats.LatencyMaxMs}ms");

          stats.Count = 0;
          stats.LatencySumMs = 0;
          stats.LatencyMaxMs = 0;
        }

        _submitCount = 0;
        _windowStart = nowMs;
        report = sb.ToString();
      }

      // Logged outside the lock, as a single line.
      Debug.Log(report);
    }
  }
}
