namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// Maps between a slider's linear travel position (drives knob placement
    /// and pixel math) and the user-facing value. The default behavior is
    /// linear passthrough. Custom curves can produce log/exp/piecewise/etc.
    ///
    /// Curve instances must be stateless (no captured mutable state); a single
    /// instance may be shared across every axis of a Vector3 field.
    /// </summary>
    public interface ISliderCurve
    {
        /// <summary>Linear travel → user-facing value.</summary>
        float ToValue(float travel);

        /// <summary>User-facing value → linear travel.</summary>
        float ToTravel(float value);
    }
}
