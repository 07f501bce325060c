/*
 * Event data carrying one debug text message from Ethernet communications, set by the constructor
 * or the property.
 */
using System;

namespace CyreZa.Core
{
    public class EthernetDebugEventArgs : EventArgs
    {
        public string Message { get; set; }

        public EthernetDebugEventArgs()
        {
        }

        public EthernetDebugEventArgs(string message)
        {
            Message = message;
        }
    }
}
