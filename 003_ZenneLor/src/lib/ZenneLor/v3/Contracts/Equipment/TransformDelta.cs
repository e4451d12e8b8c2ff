/*
 * Two immutable value types each carry three AxisVec3 values for position, rotation and scale.
 * TransformDelta holds a change, and TransformOverride holds the resolved values for a slot. Both
 * types set every field once in their constructor, and nothing here converts one type into the
 * other.
 */
namespace VelvoVo.ZenneLor.Contracts.Equipment
{
    // Position offsets, euler degrees, and scale factors carried as one value.
    public readonly struct TransformDelta
    {
        public const float MaxPositionOffsetMeters = 100f;

        public readonly AxisVec3 PositionPercent;
        public readonly AxisVec3 RotationDegrees;
        public readonly AxisVec3 ScaleFactor;

        /// <summary>
        /// Stores the three vectors exactly as given, with no range check against
        /// MaxPositionOffsetMeters.
        /// </summary>
        public TransformDelta(AxisVec3 positionPercent, AxisVec3 rotationDegrees, AxisVec3 scaleFactor)
        {
            PositionPercent = positionPercent;
            RotationDegrees = rotationDegrees;
            ScaleFactor = scaleFactor;
        }

        /// <summary>
        /// Builds a new delta on each access, with all three vectors, scale included, set to
        /// AxisVec3.Zero.
        /// </summary>
        public static TransformDelta Identity => new TransformDelta(AxisVec3.Zero, AxisVec3.Zero, AxisVec3.Zero);
    }

    // Resolved position, rotation and scale overrides for a slot.
    public readonly struct TransformOverride
    {
        public readonly AxisVec3 Position;
        public readonly AxisVec3 Rotation;
        public readonly AxisVec3 Scale;

        public TransformOverride(AxisVec3 position, AxisVec3 rotation, AxisVec3 scale)
        {
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }
    }
}
