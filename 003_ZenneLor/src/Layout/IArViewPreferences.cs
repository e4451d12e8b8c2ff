namespace VelvoVo.ZenneLor.Contracts.Layout;

/// <summary>
/// Where the AR preview's width settled, as a fraction - remembered between
/// sessions. Absent until someone has set it, in which case the screen
/// starts at its default.
/// </summary>
public interface IArViewPreferences
{
    float? GetArViewWidth();

    void SetArViewWidth(float? width);
}
