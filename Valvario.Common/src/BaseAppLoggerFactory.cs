using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Valvario.Common
{
	/// <summary>
	/// Use this class in other applications to setup logging
	/// The class may be inherited for custom logging
	/// See also IAppLoggerFactory and IAppLogger
	/// </summary>
	public class BaseAppLoggerFactory : IAppLoggerFactory
	{
		/// <summary>
		/// Shared with subclasses. Add and remove hold mLoggersLock, but Log and both
		/// SetLoggerLevel overloads walk the list without taking it.
		/// </summary>
		protected List<IAppLogger> mLoggers = new List<IAppLogger>();
		protected object mLoggersLock = new object();

		public LogOutputLevel LogOutputLevel { get; set; } = LogOutputLevel.Debug;
		public bool IncludeLogOriginDetails { get; set; } = true;

		/// <summary>
		/// Starts with an empty handler, so Invoke can be called without a null check even when
		/// nobody has subscribed.
		/// </summary>
		public event Action<(string message, string exception, string trace, LogLevel level)> NewLog = (details) => { };

		/// <summary>
		/// Default constructor, creates a new instance of the BaseAppLoggerFactory class
		/// The factory is it's own log entity
		/// </summary>
		public BaseAppLoggerFactory(IAppLogger[] loggers = null)
		{
			// A null array just means no loggers yet. Duplicates in the array are dropped by
			// AddLogger.
			if (loggers != null)
			{
				for (int i = 0; i < loggers.Length; i++)
				{
					AddLogger(loggers[i]);
				}
			}

			//intialize it with a log message
			Log("<<<<<<<<<<<<<<<<<<<< CyreZa Application Logger Started: " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss") + " >>>>>>>>>>>>>>>>>>>>", LogLevel.Success);
		}


		public void AddLogger(IAppLogger logger)
		{
			lock (mLoggersLock)
			{
				// The same instance is only ever held once, so one message is never written twice
				// by one logger.
				if (!mLoggers.Contains(logger))
				{
					mLoggers.Add(logger);
				}
			}
		}

		public void RemoveLogger(IAppLogger logger)
		{
			lock (mLoggersLock)
			{
				if (mLoggers.Contains(logger))
				{
					mLoggers.Remove(logger);
				}
			}
		}


		public void SetLoggerLevel(IAppLogger logger, LogOutputLevel level)
		{
			// Only loggers registered with this factory are changed. An unregistered logger keeps
			// its own level.
			if (mLoggers.Contains(logger))
			{
				logger.LoggingLevel = level;
			}
		}

		public void SetLoggerLevel(AppLoggerTypes type, LogOutputLevel level)
		{
			foreach (IAppLogger logger in mLoggers)
			{
				if (logger.LoggerType == type)
				{
					logger.LoggingLevel = level;
				}
			}
		}


		public void Log(string message, LogLevel level = LogLevel.Informative,
			[CallerMemberName] string origin = "",
			[CallerFilePath] string filePath = "",
			[CallerLineNumber] int lineNumber = 0)
		{

			//do not log low levels
			if ((int)level < (int)LogOutputLevel)
			{
				return; //do not log
			}

			string trace = "";
			if (IncludeLogOriginDetails)
			{
				// The doubled braces produce literal braces, e.g. "{Main.cs > Load() > Line: 42}".
				// Only the file name is kept, not the full path.
				trace = $"{{{Path.GetFileName(filePath)} > {origin}() > Line: {lineNumber}}}";
			}

			mLoggers.ForEach(logger => logger.Log(message, "", trace, level));

			NewLog.Invoke((message, "", trace, level));
		}



		/// <summary>
		/// This version is protected so that the Exception Log functions do not conflict
		/// </summary>
		protected void Log(string message, string exception, LogLevel level = LogLevel.Informative,
			[CallerMemberName] string origin = "",
			[CallerFilePath] string filePath = "",
			[CallerLineNumber] int lineNumber = 0)
		{


			//do not log low levels
			if ((int)level < (int)LogOutputLevel)
			{
				return; //do not log
			}

			string trace = "";
			if (IncludeLogOriginDetails)
			{
				trace = $"{{{Path.GetFileName(filePath)} > {origin}() > Line: {lineNumber}}}";
			}

			mLoggers.ForEach(logger => logger.Log(message, exception, trace, level));
			NewLog.Invoke((message, exception, trace, level));
		}



		public void Log(Exception exception, LogLevel level = LogLevel.Warning,
			[CallerMemberName] string origin = "",
			[CallerFilePath] string filePath = "",
			[CallerLineNumber] int lineNumber = 0)
		{

			string exstring = $"Exception: {exception.Source} > {exception.StackTrace}: ";
			string logstring = exception.Message ?? "";
			// The caller details are forwarded explicitly. Otherwise the trace would name this
			// method rather than the real caller.
			Log(logstring, exstring, level, origin, filePath, lineNumber);

		}


		public void Log(Exception exception, string moreInfo, LogLevel level = LogLevel.Warning,
			[CallerMemberName] string origin = "",
			[CallerFilePath] string filePath = "",
			[CallerLineNumber] int lineNumber = 0)
		{

			string exstring = $"Exception: {exception.Source} > {exception.StackTrace}: ";
			// This gives "moreInfo: message". A null moreInfo leaves a leading ": ".
			string logstring = $"{moreInfo}: {exception.Message}";
			Log(logstring, exstring, level, origin, filePath, lineNumber);
		}


	}
}
