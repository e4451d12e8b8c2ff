namespace VelvoVo.ZenneLor.Contracts.Equipment
{
    /// <summary>
    /// What kind of color surface a live mount found on its object.
    /// </summary>
    public enum ColorableKind
    {
        /// <summary>An image component (the mask PNG).</summary>
        Image,

        /// <summary>A RawImage component (the pattern PNG).</summary>
        RawImage,

        /// <summary>A material on any renderer.</summary>
        Material,

        /// <summary>Material group with a single _Color tint (dye).</summary>
        MatGroupDye,

        /// <summary>Material group with a _Root/_Tip color pair.</summary>
        MatGroupRoot,

        /// <summary>Material group with a _Root/_Tip gradient faded toward an
        /// end color.</summary>
        MatGroupTip,
    }
}
