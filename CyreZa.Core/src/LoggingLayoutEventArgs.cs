/*
 * Event data carrying a logging layout, which may be null, given at construction or set later.
 */
using System;

namespace CyreZa.Core
{
    public class LoggingLayoutEventArgs : EventArgs
    {
        public LoggingLayout? Layout { get; set; }

        public LoggingLayoutEventArgs()
        {
        }

        public LoggingLayoutEventArgs(LoggingLayout? layout)
        {
            Layout = layout;
        }

    }
}
