/*
 * Event data carrying a variable reference, given at construction or assigned later through
 * VariableRef, for handlers to read.
 */
using System;

namespace CyreZa.Core
{
    public class VariableReferenceEventArgs : EventArgs
    {
        public IVariableReference VariableRef { get; set; }

        public VariableReferenceEventArgs()
        {
        }

        public VariableReferenceEventArgs(IVariableReference variableReference)
        {
            VariableRef = variableReference;
        }

    }
}
