/*
 * Three display sizes for the primary navigation: full, minimal or hidden.
 */
namespace VelvoVo.ZenneLor.Contracts.Layout
{
    public enum PrimaryNavSize
    {
        Full,
        Minimal,
        Hidden,
    }
}
