/*
 * Event data carrying a runtime reference, given at construction or assigned later through
 * Reference, for handlers to read.
 */
using System;

namespace CyreZa.Core
{
    public class RuntimeReferenceEventArgs : EventArgs
    {
        public RuntimeReference Reference { get; set; }

        public RuntimeReferenceEventArgs()
        {
        }

        public RuntimeReferenceEventArgs(RuntimeReference runtimeReference)
        {
            Reference = runtimeReference;
        }

    }
}
