using System;

namespace CyreZa.Core
{
    /// <summary>
    /// Args that represent a Device.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
        public bool Cancel { get; set; }

        public string Message { get; set; }
        /// <summary>
        /// Device that the args applies to.
        /// </summary>
        public IDevice Device { get; set; }

        /// <summary>
        /// ValvarioDevice that the args applies to, will be <see langword="null"/> if Device is not a ValvarioDevice.
        /// </summary>
        public IValvarioDevice? ValvarioDevice => Device as IValvarioDevice;

        public DeviceEventArgs()
        {
            Cancel = false;
        }

        /// <summary>
        /// DeviceEventArgs constructor that takes a Device.
        /// </summary>
        /// <param name="device">Device.</param>
        public DeviceEventArgs(IDevice device)
        {
            Device = device;
            Cancel = false;
        }
    }
}
