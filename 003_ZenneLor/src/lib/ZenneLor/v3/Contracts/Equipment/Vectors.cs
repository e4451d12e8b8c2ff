namespace VelvoVo.ZenneLor.Contracts.Equipment
{
    // A plain three-axis value.
    public readonly struct AxisVec3
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public AxisVec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static AxisVec3 Zero => new AxisVec3(0f, 0f, 0f);

        // A copy with one axis replaced (0 = X, 1 = Y, 2 = Z); any other index returns it unchanged.
        public AxisVec3 With(int axis, float value) => axis switch
        {
            0 => new AxisVec3(value, Y, Z),
            1 => new AxisVec3(X, value, Z),
            2 => new AxisVec3(X, Y, value),
            _ => this,
        };
    }
}
