using Valvario.Common;
using System;

namespace CyreZa.Core
{
    /// <summary>
    /// Static relay that passes event log entries from anywhere in the app to the log view.
    /// </summary>
    public class EventLogViewModel
    {
        /// <summary>
        /// When a new event is posted, display it on UI
        /// </summary>
        public static event EventHandler<EventLogEventArgs> NewEventLogEntryPosted;

        public EventLogViewModel()
        {
        }

        /// <summary>
        /// time defaults to an empty string when the caller gives none.
        /// </summary>
        public static void RaiseNewLogPostedEvent(object sender, string message, string time="")
        {
            NewEventLogEntryPosted?.Invoke(sender, new EventLogEventArgs(message, time));
        }
    }
}
