namespace VelvoVo.ZenneLor.Core.AssetEditing;

using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Equipment;

/// <summary>
/// One group of like-coloured triangles: its mean colour, how much of the surface it covers, and how
/// many triangles make it up. Index is the group's label within the view it arrived in.
/// </summary>
public sealed class ColourGroup
{
    public ColourGroup(int index, Rgba colour, double share, int triangles)
    {
        Index = index;
        Colour = colour;
        Share = share;
        Triangles = triangles;
    }

    /// <summary>The group's label within the grouping it belongs to.</summary>
    public int Index { get; }

    /// <summary>The group's mean colour, assigned whole to every triangle it contains.</summary>
    public Rgba Colour { get; }

    /// <summary>The fraction of the surface's area this group covers.</summary>
    public double Share { get; }

    /// <summary>How many triangles make up the group.</summary>
    public int Triangles { get; }

    /// <summary>
    /// The colour a group is drawn in during the preview while it is not yet an editing group. These
    /// are arbitrary labels, not sampled colours, and are distinct from any source colour.
    /// </summary>
    public Rgba PreviewColour => ColourGroups.PreviewColourOf(Index);
}

/// <summary>
/// A grouping of one surface's triangles into groups of like colour: which group each triangle
/// belongs to, and what each group is.
/// </summary>
public sealed class ColourGrouping
{
    public ColourGrouping(int[] groupOfTriangle, IReadOnlyList<ColourGroup> groups)
    {
        GroupOfTriangle = groupOfTriangle;
        Groups = groups;
    }

    /// <summary>Which group each triangle belongs to, in surface order.</summary>
    public int[] GroupOfTriangle { get; }

    /// <summary>The groups, largest first.</summary>
    public IReadOnlyList<ColourGroup> Groups { get; }
}
