/*
 * Event data carrying a gauges layout, given at construction or assigned later through Layout.
 */
using System;

namespace CyreZa.Core
{
    public class GaugeLayoutEventArgs : EventArgs
    {
        public GaugesLayout Layout { get; set; }

        public GaugeLayoutEventArgs()
        {
        }

        public GaugeLayoutEventArgs(GaugesLayout layout)
        {
            Layout = layout;
        }

    }
}
