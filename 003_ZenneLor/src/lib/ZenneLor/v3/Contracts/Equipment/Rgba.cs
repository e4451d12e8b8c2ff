namespace VelvoVo.ZenneLor.Contracts.Equipment
{
    // Plain color payload for cross-layer transport, so the contracts layer
    // needs no engine assembly.
    public readonly struct Rgba
    {
        public readonly float R;
        public readonly float G;
        public readonly float B;
        public readonly float A;

        public Rgba(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static Rgba White => new Rgba(1f, 1f, 1f, 1f);
    }
}
