namespace CyreZa.Core
{
    /// <summary>
    /// Types of log files
    /// </summary>
    public enum DataLogFileTypes
    {
        /// <summary>
        /// Valvario log file
        /// </summary>
        ValvarioLogFile = 0,

        /// <summary>
        /// CSV Log File
        /// </summary>
        CSVLogFile = 1
    }
}
