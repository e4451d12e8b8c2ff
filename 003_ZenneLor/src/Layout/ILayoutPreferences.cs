/*
 * Declares reading and storing the size chosen for the primary navigation.
 */
namespace VelvoVo.ZenneLor.Contracts.Layout;

public interface ILayoutPreferences
{
    PrimaryNavSize GetPrimaryNavSize();

    void SetPrimaryNavSize(PrimaryNavSize size);
}
