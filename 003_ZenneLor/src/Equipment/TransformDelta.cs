/*
 * Defines transform value types. AxisVec3 holds three floats. TransformDelta holds relative steps
 * in position percent, rotation degrees, scale factor and shoulder percent, and TransformOverride
 * holds an absolute position, rotation and scale.
 */
namespace VelvoVo.ZenneLor.Contracts.Equipment;

public readonly struct AxisVec3 {
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public AxisVec3(float x, float y, float z) {
        X = x;
        Y = y;
        Z = z;
    }

    public static AxisVec3 Zero => new(0, 0, 0);
    public static AxisVec3 One => new(1, 1, 1);

    /// <summary>
    /// Returns a copy with one axis replaced, where 0 is X, 1 is Y and 2 is Z, and any other index
    /// returns the value unchanged. For example, One.With(1, 2) gives (1, 2, 1), and One.With(5, 2)
    /// gives (1, 1, 1).
    /// </summary>
    public AxisVec3 With(int axis, float value) => axis switch {
        0 => new AxisVec3(value, Y, Z),
        1 => new AxisVec3(X, value, Z),
        2 => new AxisVec3(X, Y, value),
        _ => this,
    };
}

public readonly struct TransformDelta {
    public readonly AxisVec3 PositionPercent;
    public readonly AxisVec3 RotationDegrees;
    public readonly AxisVec3 ScaleFactor;
    public readonly AxisVec3 ShoulderPercent;

    public const float MaxPositionOffsetMeters = 100f;

    /// <summary>
    /// The three-argument form passes AxisVec3.Zero for ShoulderPercent.
    /// </summary>
    public TransformDelta(AxisVec3 positionPercent, AxisVec3 rotationDegrees, AxisVec3 scaleFactor)
        : this(positionPercent, rotationDegrees, scaleFactor, AxisVec3.Zero) {
    }

    public TransformDelta(AxisVec3 positionPercent, AxisVec3 rotationDegrees, AxisVec3 scaleFactor, AxisVec3 shoulderPercent) {
        PositionPercent = positionPercent;
        RotationDegrees = rotationDegrees;
        ScaleFactor = scaleFactor;
        ShoulderPercent = shoulderPercent;
    }

    /// <summary>
    /// Identity sets the position, rotation and shoulder steps to zero but sets ScaleFactor to One.
    /// </summary>
    public static TransformDelta Identity
        => new(AxisVec3.Zero, AxisVec3.Zero, AxisVec3.One, AxisVec3.Zero);
}

public readonly struct TransformOverride {
    public readonly AxisVec3 Position;
    public readonly AxisVec3 Rotation;
    public readonly AxisVec3 Scale;

    public TransformOverride(AxisVec3 position, AxisVec3 rotation, AxisVec3 scale) {
        Position = position;
        Rotation = rotation;
        Scale = scale;
    }
}
