using System;
using UnityEngine;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// A logarithmic slider curve. It maps a 0..1 slider travel onto a value between
    /// <see cref="Low"/> and <see cref="High"/>, and maps a value back to its travel.
    /// Both directions clamp: travel to 0..1, and values to the range.
    /// </summary>
    public sealed class GeometricSliderCurve : ISliderCurve
    {
        private readonly float _logLow;
        private readonly float _logSpan;

        public GeometricSliderCurve(float low, float high)
        {
            if (!(low > 0 && low < high))
                throw new ArgumentException("Needs 0 < low < high.");
            Low = low;
            High = high;
            _logLow = Mathf.Log(low);
            _logSpan = Mathf.Log(high) - _logLow;
        }

        public float Low { get; }
        public float High { get; }

        public float ToValue(float travel) => Mathf.Exp(_logLow + Mathf.Clamp01(travel) * _logSpan);

        public float ToTravel(float value)
            => (Mathf.Log(Mathf.Clamp(value, Low, High)) - _logLow) / _logSpan;

        /// <summary>The travel one multiplicative step covers, signed.</summary>
        public float StepOf(float times) => Mathf.Log(times) / _logSpan;
    }
}
