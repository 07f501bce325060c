/*
 * Lists the names of logging configuration properties that changed; the list starts empty rather
 * than null.
 */
using System;
using System.Collections.Generic;

namespace CyreZa.Core
{
    public class LoggingConfigEventArgs : EventArgs
    {
        public List<string> PropertiesChanged { get; set; }

        public LoggingConfigEventArgs()
        {
            PropertiesChanged = new List<string>();
        }


    }
}
