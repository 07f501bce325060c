/*
 * Event data naming a log file and what happened to it: opened and added, closed and removed,
 * loaded, loaded as an overlay, or all closed. The file may be null, and the parameterless
 * constructor leaves the type as Unknown.
 */
using System;

namespace CyreZa.Core
{
    public class LogFileEventArgs : EventArgs
    {
        public enum LogFileEventTypes
        {
            Unknown,
            OpenedAndAdded,
            ClosedAndRemoved,
            Loaded,
            LoadedAsOverlay,
            ClosedAll
        }

        public LogFileEventTypes EventType { get; set; }

        public LogFile? LogFile { get; set; }

        public LogFileEventArgs()
        {
        }

        public LogFileEventArgs(LogFile? data, LogFileEventTypes eventType)
        {
            LogFile = data;
            EventType = eventType;
        }
    }
}
