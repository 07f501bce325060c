/*
 * Logging hub that holds a set of IAppLogger sinks, each with an adjustable output level set
 * either per sink or per sink kind. It has one overall LogOutputLevel and a NewLog event whose
 * tuple carries the same four fields that IAppLogger.Log takes.
 */
using System.Runtime.CompilerServices;

namespace Valvario.Common;

public interface IAppLoggerFactory
{
    event Action<(string message, string exception, string trace, LogLevel level)>? NewLog;
    LogOutputLevel LogOutputLevel { get; set; }

    void AddLogger(IAppLogger logger);
    void RemoveLogger(IAppLogger logger);
    void SetLoggerLevel(IAppLogger logger, LogOutputLevel level);
    void SetLoggerLevel(AppLoggerTypes type, LogOutputLevel level);
    /// <summary>
    /// The caller-info attributes fill origin, file path and line number from the call site when
    /// the call is built, so callers normally leave those arguments out.
    /// </summary>
    void Log(
        string message,
        LogLevel level = LogLevel.Informative,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);
    /// <summary>
    /// Both exception overloads default to Warning, while the plain message overload defaults to
    /// Informative.
    /// </summary>
    void Log(
        Exception exception,
        LogLevel level = LogLevel.Warning,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);
    /// <summary>
    /// Same as the overload above, with an extra text that is logged alongside the exception.
    /// </summary>
    void Log(
        Exception exception,
        string moreInfo,
        LogLevel level = LogLevel.Warning,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);
}
