/*
 * Event data holding a text message and a colour name, which default to empty text and "White".
 */
using System;

namespace CyreZa.Core
{
    public class DeviceMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public string Colour { get; set; }

        public DeviceMessageEventArgs(string message = "", string colour = "White")
        {
            Message = message;
            Colour = colour;
        }

    }
}
