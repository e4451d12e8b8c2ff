/*
 * Logging interface with three severity levels: plain messages, warnings and errors.
 */
namespace VelvoVo.ZenneLor.Contracts.Logging
{
    public interface ILogger
    {
        void Log(string message);
        void LogWarning(string message);
        void LogError(string message);
    }
}
