using System;
using System.Diagnostics;

namespace Valvario.Common
{
	/// <summary>
	/// This logger logs to the Debug window
	/// </summary>
	public class DebugLogger : IAppLogger
	{
		public AppLoggerTypes LoggerType => AppLoggerTypes.Debug;

		public LogOutputLevel LoggingLevel { get; set; } = LogOutputLevel.Debug;
		public bool IncludeTrace { get; set; } = true; //this is easier for debugging, the other logger might not need it


		public DebugLogger()
		{ }

		public void Log(string message, string exception, string trace, LogLevel level)
		{
			//do not log low levels
			if ((int)level < (int)LoggingLevel)
			{
				return; //do not log
			}

			trace = IncludeTrace ? trace : "";
			// The exception text goes on its own indented line only when it has visible text.
			// Otherwise nothing is added.
			exception = exception.HasData() ? Environment.NewLine + "    Exception:" + exception : "";

			//pad the log so that it lines up nicely
			message = $"[{level}]".PadRight(14, ' ') + $"{trace}{Environment.NewLine}    {message}{exception}";

			// The default category covers any level not listed in the switch.
			string logkey = "LogInformation";
			switch (level)
			{
				case LogLevel.Success:
				case LogLevel.Informative:
					logkey = "-----";
					break;
				case LogLevel.Debug:
					logkey = "information";
					break;
				case LogLevel.Verbose:
					logkey = "verbose";
					break;
				case LogLevel.Warning:
					logkey = "warning";
					break;
				case LogLevel.Error:
					logkey = "error";
					break;
			}

			// The second argument is the category shown before the message in the debug output.
			Debug.WriteLine(message, logkey);
		}
	}
}
