/*
 * Log detail levels, numbered upward from Silent (0) to Debug (4).
 */
namespace App
{
    public enum LogLevel
    {
        Silent,
        Error,
        Warning,
        Info,
        Debug,
    }
}
