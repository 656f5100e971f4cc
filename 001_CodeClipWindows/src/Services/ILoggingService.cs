/*
 * Logging contract with one method taking a plain message string.
 */
namespace CodeClipWindows.Services
{
    public interface ILoggingService
    {
        void Log(string message);
    }
}
