/*
 * Event data carrying one CAN node, passed to the constructor or assigned later through Node.
 */
using System;

namespace CyreZa.Core
{
    public class CANNodeEventArgs : EventArgs
    {
        public ICanNode Node { get; set; }

        public CANNodeEventArgs()
        {
        }

        public CANNodeEventArgs(ICanNode node)
        {
            Node = node;
        }

    }
}
