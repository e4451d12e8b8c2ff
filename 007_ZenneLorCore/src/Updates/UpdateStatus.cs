/*
 * Steps of checking for and installing an update, with separate failure states.
 */
namespace VelvoVo.ZenneLor.Core.Updates
{
    public enum UpdateStatus
    {
        NotChecked,
        Checking,
        UpToDate,
        CheckFailed,
        UpdateAvailable,
        Downloading,
        Restarting,
        InstallFailed
    }
}
