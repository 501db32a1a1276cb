/*
 * Six log-line kinds, numbered 0 to 5 in declaration order.
 */
namespace CleanTool
{
    internal enum LogLevel
    {
        Title,
        Step,
        OK,
        Warn,
        Bad,
        Info
    }
}
