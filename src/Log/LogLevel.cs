/*
 * Levels for log events; Logger prints the member name exactly as written here.
 */
namespace Torritix.Services.PHome.Log
{
    public enum LogLevel
    {
        INFO,
        DEBUG,
        ERROR,
        Critical,
        Warning
    }
}
