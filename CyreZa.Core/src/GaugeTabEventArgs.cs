/*
 * Event data carrying a gauge tab, given at construction or assigned later through Tab.
 */
using System;

namespace CyreZa.Core
{
    public class GaugeTabEventArgs : EventArgs
    {
        public IGaugeTab Tab { get; set; }

        public GaugeTabEventArgs()
        {
        }

        public GaugeTabEventArgs(IGaugeTab gauge)
        {
            Tab = gauge;
        }

    }
}
