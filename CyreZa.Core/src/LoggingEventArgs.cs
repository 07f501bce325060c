/*
 * Event data for a data-logging update: the status, the session counter, the elapsed time, and a
 * live window that ends at the current second. SharedXVisibleRangeHandled starts false so that
 * handlers can mark it.
 */
using System;

namespace CyreZa.Core
{
    public class LoggingEventArgs: EventArgs
    {
        public DataLoggingStatus Status { get; private set; }

        public int SessionCounter
        {
            get;
            set;
        }

        public float Seconds { get; private set; }
        public float MilliSeconds { get; private set; }

        public bool SharedXVisibleRangeHandled { get; set; }
        public float LiveRangeMin { get; private set; }

        public float LiveRangeMax { get; private set; }
        public LoggingEventArgs(DataLoggingStatus status, int sessionCounter, float sec, float mSec, float liveRange)
        {
            Status = status;
            SessionCounter = sessionCounter;
            Seconds = sec;
            MilliSeconds = mSec;
            // The window spans liveRange seconds back from sec, so sec 30 with range 10 gives 20
            // to 30.
            LiveRangeMin = sec - liveRange;
            LiveRangeMax = sec;
            SharedXVisibleRangeHandled = false;
        }
    }
}
