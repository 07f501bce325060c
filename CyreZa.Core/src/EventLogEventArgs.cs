using Valvario.Common;

using System;

namespace CyreZa.Core
{
    /// <summary>
    /// Arguments for a log entry to be added to an event log.
    /// </summary>
    public class EventLogEventArgs : EventArgs
    {
        /// <summary>
        /// <see cref="Message"/> prefixed with the <see cref="TimeStamp"/>, if it has been set.
        /// </summary>
        public string MessageWithTimeStamp => TimeStamp.HasData() ? $"{TimeStamp}: {Message}" : Message;

        /// <summary>
        /// The date/time the entry is time stamped with to be displayed in external log list.
        /// </summary>
        public string TimeStamp { get; set; } = "";

        /// <summary>
        /// Message to be displayed in external log list.
        /// </summary>
        public string Message { get; set; } = "";

        /// <summary>
        /// EventLogEventArgs default Constructor.
        /// </summary>
        public EventLogEventArgs()
        {
        }

        /// <summary>
        /// EventLogEventArgs Constructor with message and optional timestamp.
        /// </summary>
        /// <param name="message">Message string.</param>
        /// <param name="timetamp">TimeStamp string.</param>
        public EventLogEventArgs(string message, string timetamp = "")
        {
            // An empty timestamp leaves MessageWithTimeStamp equal to the bare message.
            Message = message;
            TimeStamp = timetamp;
        }

    }
}
