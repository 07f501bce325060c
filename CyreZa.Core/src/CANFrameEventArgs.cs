/*
 * Event data carrying one CAN frame, passed to the constructor or assigned later through Frame.
 */
using System;

namespace CyreZa.Core
{
    public class CANFrameEventArgs : EventArgs
    {
        public CanFrame Frame { get; set; }

        public CANFrameEventArgs()
        {
        }

        public CANFrameEventArgs(CanFrame frame)
        {
            Frame = frame;
        }

    }

}
