/*
 * Event data for a device communication event: the device, a time in seconds, and an optional
 * comms message that may be null.
 */
using Valvario.Common;

using System;

namespace CyreZa.Core
{
    public class DeviceCommsEventArgs : EventArgs
    {
        public IDevice Device { get; set; }

        public double Seconds { get; set; }

        public ICommsData? Message { get; set; }

        public DeviceCommsEventArgs()
        {
        }

        public DeviceCommsEventArgs(IDevice device, double seconds, ICommsData? message = null)
        {
            Device = device;
            Seconds = seconds;
            Message = message;
        }

    }
}
