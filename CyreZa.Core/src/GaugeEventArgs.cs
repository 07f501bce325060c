/*
 * Event data naming the gauge an event concerns, given at construction or set later.
 */
using System;

namespace CyreZa.Core
{
    public class GaugeEventArgs : EventArgs
    {
        public IGauge Gauge { get; set; }

        public GaugeEventArgs()
        {
        }

        public GaugeEventArgs(IGauge gauge)
        {
            Gauge = gauge;
        }

    }
}
