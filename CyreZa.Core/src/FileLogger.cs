using Valvario.Common;
using System;
using System.IO;
using Button = System.Windows.Controls.Button;
using Label = System.Windows.Controls.Label;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace CyreZa.Core
{
    /// <summary>
    /// File-based logger that writes application logs to disk.
    /// Supports asynchronous file writing with traces and log level filtering.
    /// </summary>
    public class FileLogger : IAppLogger
    {
        private string _logFolderPath = "";

        /// <summary>
        /// Gets or sets the file manager for file operations.
        /// </summary>
        public IFileManager FileManager { get; set; }

        /// <summary>
        /// Gets or sets the minimum log level to record.
        /// Logs below this level are ignored.
        /// </summary>
        public LogOutputLevel LoggingLevel { get; set; } = LogOutputLevel.Debug;

        /// <summary>
        /// Gets the logger type (File).
        /// </summary>
        public AppLoggerTypes LoggerType => AppLoggerTypes.File;

        /// <summary>
        /// Gets or sets the log folder path.
        /// Automatically validates that the folder exists.
        /// </summary>
        public string LogFolderPath
        {
            get { return _logFolderPath; }
            set 
            {
                _logFolderPath = value;
                // FilePathOK is only evaluated when the folder path is assigned. A folder created
                // or deleted later does not change it until the path is set again.
                if (Directory.Exists(_logFolderPath))
                {
                    FilePathOK = true;
                }
                else
                {
                    FilePathOK = false;
                }
            }
        }

        /// <summary>
        /// Gets whether the log folder path is valid.
        /// </summary>
        public bool FilePathOK { get; protected set; }

        /// <summary>
        /// Gets or sets whether to include timestamp in log entries.
        /// </summary>
        public bool LogTime { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to include stack traces for exceptions.
        /// </summary>
        public bool IncludeTrace { get; set; } = true;

        /// <summary>
        /// Gets or sets the log file name.
        /// Default is "{AppName}_AppLog_{Date}.txt".
        /// </summary>
        public string FileName { get; set; } = $"{AppConfig.AppTitle}_AppLog_{DateTime.Now.ToString("yyyy_MM_dd")}.txt";

        /// <summary>
        /// Gets the full file path (folder + filename).
        /// </summary>
        public string FilePath
        {
            get
            {
                return LogFolderPath + @"\" + FileName;
            }
        }

        /// <summary>
        /// Initializes a new instance of FileLogger.
        /// </summary>
        /// <param name="folderPath">Directory path where log file will be written.</param>
        /// <param name="fileManager">File manager for I/O operations.</param>
        public FileLogger(string folderPath, IFileManager fileManager = null)
        {
            // The file manager is stored first. The folder assignment below then computes
            // FilePathOK, which Log checks before every write.
            FileManager = fileManager;
            LogFolderPath = folderPath;
        }

        /// <summary>
        /// Writes a log entry to the log file asynchronously.
        /// </summary>
        /// <param name="message">Log message text.</param>
        /// <param name="exception">Exception message (empty if none).</param>
        /// <param name="trace">Stack trace (empty if not included).</param>
        /// <param name="level">Log severity level.</param>
        public void Log(string message, string exception, string trace, LogLevel level)
        {
            // Entries are dropped without notice when the folder was missing at assignment time,
            // no file manager is set, or the level is below LoggingLevel.
            if (!FilePathOK) return;
            if (FileManager == null) return;
            // This compares the underlying numbers of two different enums, LogLevel and
            // LogOutputLevel, so their numeric values must stay aligned.
            if ((int)level < (int)LoggingLevel) return;
            if (string.IsNullOrEmpty(FilePath)) return;

            // "hh" with "tt" gives a 12-hour clock with an AM/PM marker, so the marker is needed
            // to tell morning from afternoon.
            string time = LogTime ? $"{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt")}: " : "";
            trace = IncludeTrace ? trace : "";
            // A non-empty exception text goes on its own line, indented four spaces.
            exception = exception.HasData() ? $"{Environment.NewLine}    {exception}" : "";

            // The level tag is padded to 14 characters: "[Error]" is 7 characters plus 7 spaces.
            // The trace follows on the same line. The message goes on the next line, indented four
            // spaces, and a blank line separates entries.
            message = $"{time}{$"[{level.ToString()}]".PadRight(14, ' ')}{trace}{Environment.NewLine}    {message}{exception}{Environment.NewLine}{Environment.NewLine}";
            try
            {
                // Appends to the file (true) without awaiting, so Log returns before the write has
                // finished.
                FileManager?.WriteTextToFileAsync(message, FilePath, true);
            }
            catch (Exception)
            {

            }
            
        }
    }

}
