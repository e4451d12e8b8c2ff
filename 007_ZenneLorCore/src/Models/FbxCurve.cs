using System;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// One FBX animation curve - an AnimationCurve node's KeyTime, KeyValueFloat,
/// and KeyAttrFlags - and the way it is read between its keys.
/// </summary>
internal sealed class FbxCurve {
    private readonly long[] _times;
    private readonly double[] _values;
    private readonly int[] _flags;
    private readonly double[] _slopes;

    private const double TicksPerSecond = 46186158000;
    private const int Constant = 0x2;
    private const int Linear = 0x4;
    private const int ConstantUntilNext = 0x100;
    // KeyAttrDataFloat holds four values a run of flags; the first two are
    // the slopes read here, the rest are unused.
    private const int DataPerKey = 4;

    public double Start => _times[0];
    public double End => _times[_times.Length - 1];

    private FbxCurve(long[] times, double[] values, int[] flags, double[] slopes) {
        _times = times;
        _values = values;
        _flags = flags;
        _slopes = slopes;
    }

    public static FbxCurve Read(FbxNode node) {
        long[] times = node.Longs("KeyTime");
        double[] values = node.Doubles("KeyValueFloat");
        if (times == null || values == null || times.Length == 0 || values.Length < times.Length) return null;
        // KeyAttrRefCount says how many keys share a run of KeyAttrFlags, and
        // KeyAttrDataFloat how many doubles - DataPerKey - each flag covers.
        var flags = new int[times.Length];
        var slopes = new double[times.Length * 2];
        int[] attrFlags = node.Ints("KeyAttrFlags") ?? Array.Empty<int>();
        double[] data = node.Doubles("KeyAttrDataFloat") ?? Array.Empty<double>();
        int[] counts = node.Ints("KeyAttrRefCount") ?? Array.Empty<int>();
        int key = 0;
        for (int run = 0; run < Math.Min(attrFlags.Length, counts.Length); run++) {
            for (int count = 0; count < counts[run] && key < flags.Length; count++, key++) {
                flags[key] = attrFlags[run];
                if ((run + 1) * DataPerKey <= data.Length) {
                    slopes[key * 2] = data[run * DataPerKey];
                    slopes[key * 2 + 1] = data[run * DataPerKey + 1];
                }
            }
        }
        for (; key < flags.Length; key++) flags[key] = Linear;
        return new FbxCurve(times, values, flags, slopes);
    }

    /// <summary>
    /// The curve's value at a moment - held at the first key and the last
    /// outside their range, a constant segment stepping where the curve
    /// tells it to, a linear one blending between its keys, and a cubic
    /// segment by Hermite interpolation over their slopes.
    /// </summary>
    public float At(double ticks) {
        if (ticks <= _times[0]) return (float)_values[0];
        int last = _times.Length - 1;
        if (ticks >= _times[last]) return (float)_values[last];
        int lower = 0;
        int upper = last;
        // lower stays on the lower key, upper on the higher - the search ends when they meet
        while (upper - lower > 1) {
            int mid = (lower + upper) / 2;
            if (_times[mid] <= ticks) lower = mid;
            else upper = mid;
        }
        double value = _values[lower];
        double other = _values[upper];
        int flags = _flags[lower];
        if ((flags & Constant) != 0) return (float)((flags & ConstantUntilNext) != 0 ? other : value);
        double span = (_times[upper] - _times[lower]) / TicksPerSecond;
        // where the moment falls between the keys, as a fraction of the span
        double fraction = (ticks - _times[lower]) / (_times[upper] - _times[lower]);
        if ((flags & Linear) != 0) return (float)(value + (other - value) * fraction);
        // the slopes are per second, so they are stretched onto
        // this span before the curve is read
        double outgoing = _slopes[lower * 2] * span;
        double incoming = _slopes[lower * 2 + 1] * span;
        double d = fraction, d2 = d * d, d3 = d2 * d;
        return (float)((2 * d3 - 3 * d2 + 1) * value
            + (d3 - 2 * d2 + d) * outgoing
            + (-2 * d3 + 3 * d2) * other
            + (d3 - d2) * incoming);
    }
}
