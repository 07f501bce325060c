using Valvario.Common;
using System;

namespace CyreZa.Core
{
    /// <summary>
    /// Logger for real-time logging to user interface elements.
    /// Forwards log messages to UI components for live display.
    /// </summary>
    public class FrontEndLogger : IAppLogger
    {
        /// <summary>
        /// Event raised when a new log entry arrives for UI display.
        /// </summary>
        public static event EventHandler<FrontEndLoggerEventArgs> NewFrontEndLog;

        /// <summary>
        /// Gets or sets whether to include timestamps in log entries.
        /// Default is false.
        /// </summary>
        public bool LogTime { get; set; }

        /// <summary>
        /// Gets or sets whether to include stack traces.
        /// Default is false.
        /// </summary>
        public bool IncludeTrace { get; set; }

        /// <summary>
        /// Gets or sets the minimum log level to display in UI.
        /// Defaults to the configured front end logger level.
        /// </summary>
        public LogOutputLevel LoggingLevel { get; set; } = LogOutputLevel.Informative;

        /// <summary>
        /// Gets the logger type (Front End).
        /// </summary>
        public AppLoggerTypes LoggerType => AppLoggerTypes.FrontEnd;

        /// <summary>
        /// Initializes a new FrontEndLogger with default settings.
        /// </summary>
        public FrontEndLogger()
        {
            // The property initializer (Info) runs first, and this assignment then replaces it
            // with the configured front-end level.
            LoggingLevel = AppConfig.FrontEndLoggerLevel;
        }

        /// <summary>
        /// Forwards log message to UI via event dispatch.
        /// </summary>
        /// <param name="message">Log message text.</param>
        /// <param name="exception">Exception message.</param>
        /// <param name="trace">Stack trace.</param>
        /// <param name="level">Log severity level.</param>
        public void Log(string message, string exception, string trace, LogLevel level)
        {
            // This is a numeric comparison across LogLevel and LogOutputLevel, so both enums must
            // use matching values.
            if ((int)level < (int)LoggingLevel)
            {
                return;
            }
            // The event is static, so entries from every FrontEndLogger instance reach the same
            // subscribers, and sender tells them apart. A subscriber stays referenced until it
            // unsubscribes.
            NewFrontEndLog?.Invoke(this, new FrontEndLoggerEventArgs(message, exception, trace, level));
        }
    }

    /// <summary>
    /// Carries one entry unformatted, and the subscriber decides how to lay it out.
    /// </summary>
    public class FrontEndLoggerEventArgs : EventArgs
    {
        public string Message { get; set; }
        public string Exception { get; set; }
        public string Trace { get; set; }
        public LogLevel Level { get; set; }

        /// <summary>
        /// Leaves all strings null and Level at its default enum value.
        /// </summary>
        public FrontEndLoggerEventArgs()
        {

        }

        public FrontEndLoggerEventArgs(string message, string exception, string trace, LogLevel logLevel)
        {
            Message = message;
            Exception = exception;
            Trace = trace;
            Level = logLevel;
        }
    }
}
