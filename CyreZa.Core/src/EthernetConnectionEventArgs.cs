/*
 * Event data for an Ethernet connection change: a connected flag, IP address, port and message,
 * all set after construction.
 */
using System;

namespace CyreZa.Core
{
    public class EthernetConnectionEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }

        public string IpAddress { get; set; }

        public int Port { get; set; }

        public string Message { get; set; }

        public EthernetConnectionEventArgs()
        {
        }

    }
}
