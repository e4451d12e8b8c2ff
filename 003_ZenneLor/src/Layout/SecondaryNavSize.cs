/*
 * Secondary navigation sizes: only full or minimal, with no hidden option.
 */
namespace VelvoVo.ZenneLor.Contracts.Layout
{
    public enum SecondaryNavSize
    {
        Full,
        Minimal,
    }
}
