namespace VelvoVo.ZenneLor.Contracts.Equipment
{
    // One user-addressable color area: its raw shader property name, a display
    // name, its kind and default color. Index is its stable position.
    public readonly struct ColorableDescriptor
    {
        public readonly int Index;
        public readonly string RawName;
        public readonly string DisplayName;
        public readonly ColorableKind Kind;
        public readonly Rgba DefaultColor;

        public ColorableDescriptor(int index, string rawName, string displayName, ColorableKind kind,
            Rgba defaultColor)
        {
            Index = index;
            RawName = rawName;
            DisplayName = displayName;
            Kind = kind;
            DefaultColor = defaultColor;
        }
    }
}
