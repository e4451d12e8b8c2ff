namespace VelvoVo.ZenneLor.Contracts.Layout;

/// <summary>
/// How the primary nav collapses, for layout sizes that can't fit every
/// pill.
/// </summary>
public enum PrimaryNavSize
{
    Full,

    /// <summary>
    /// The pill's text goes and only the emoji are left.
    /// </summary>
    Minimal
}
