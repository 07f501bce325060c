/*
 * A log sink that reports its kind, holds its own output level and trace option, and receives
 * message, exception and trace as separate strings.
 */
namespace Valvario.Common;

public interface IAppLogger
{
    AppLoggerTypes LoggerType { get; }
    LogOutputLevel LoggingLevel { get; set; }
    bool IncludeTrace { get; set; }
    void Log(string message, string exception, string trace, LogLevel level);
}
