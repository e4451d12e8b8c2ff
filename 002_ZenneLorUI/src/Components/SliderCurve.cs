using System;
using UnityEngine;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// Maps a slider's travel, 0 to 1, to the value it stands for, and back.
/// </summary>
public interface ISliderCurve
{
    /// <summary>The value at a given travel.</summary>
    float ToValue(float travel);

    /// <summary>The travel that shows a given value — the inverse of <see cref="ToValue"/>.</summary>
    float ToTravel(float value);
}

/// <summary>
/// Value on a mirrored exponential scale: 1 at the middle of the travel, low and high at
/// its ends, quarter and threeQuarter at the quarter marks. Each half meets its far end
/// exactly.
/// </summary>
public sealed class MultiplierSliderCurve : ISliderCurve
{
    private readonly Half _below;
    private readonly Half _above;

    public MultiplierSliderCurve(float low, float quarter, float threeQuarter, float high)
    {
        // Below 1 the logs are negative and above 1 positive: the shape isn't defined
        // without the ladder in that order.
        if (!(0f < low && low < quarter && quarter < 1f && 1f < threeQuarter && threeQuarter < high))
            throw new ArgumentException("Needs 0 < low < quarter < 1 < threeQuarter < high.");

        Low = low;
        High = high;
        _below = new Half(Mathf.Log(quarter), Mathf.Log(low));
        _above = new Half(Mathf.Log(threeQuarter), Mathf.Log(high));
    }

    public float Low { get; }
    public float High { get; }

    public float ToValue(float travel)
    {
        var signed = Mathf.Clamp01(travel) * 2f - 1f;
        return Mathf.Exp(signed < 0f ? _below.LogAt(-signed) : _above.LogAt(signed));
    }

    public float ToTravel(float value)
    {
        var log = Mathf.Log(Mathf.Clamp(value, Low, High));
        var signed = log < 0f ? -_below.DistanceAt(log) : _above.DistanceAt(log);
        return (signed + 1f) / 2f;
    }

    /// <summary>
    /// One half: log(value) = a(exp(k·d) − 1), which is 0 at the middle (d = 0), reaches
    /// log(quarter) at d = 1/2 and log(end) at d = 1. With k = 0 — when the end is the
    /// quarter's square — it is linear in the log.
    /// </summary>
    private readonly struct Half
    {
        private readonly float _a;
        private readonly float _k;

        public Half(float logQuarter, float logEnd)
        {
            // ratio = exp(k/2), with a = log(quarter) / (ratio − 1), puts log(quarter)
            // halfway out and log(end) at the far end.
            var ratio = logEnd / logQuarter - 1f;
            if (Mathf.Abs(ratio - 1f) < 0.0001f)
            {
                _a = logEnd;
                _k = 0f;
                return;
            }

            _a = logQuarter / (ratio - 1f);
            _k = 2f * Mathf.Log(ratio);
        }

        /// <summary>log of the magnitude at side distance d ∈ [0, 1] out.</summary>
        public float LogAt(float d) => _k != 0f
            ? _a * (Mathf.Exp(_k * d) - 1f)
            : _a * d;

        /// <summary>The side distance a log magnitude sits at — <see cref="LogAt"/> inverted.</summary>
        public float DistanceAt(float log) => _k != 0f
            ? Mathf.Log(1f + log / _a) / _k
            : log / _a;
    }
}
