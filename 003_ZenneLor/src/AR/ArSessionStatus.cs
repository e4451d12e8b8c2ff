/*
 * States an AR session can be in, including paused and error.
 */
namespace VelvoVo.ZenneLor.Contracts.AR
{
    public enum ArSessionStatus
    {
        Uninitialized,
        Initializing,
        Running,
        Paused,
        Stopped,
        Error,
    }
}
