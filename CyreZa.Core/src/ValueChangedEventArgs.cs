/*
 * Event data carrying the value holder whose value changed, given at construction or set later.
 */
using System;

namespace CyreZa.Core
{
    public class ValueChangedEventArgs : EventArgs
    {
        public IValueHolder ValueHolder { get; set; }

        public ValueChangedEventArgs()
        {
        }

        public ValueChangedEventArgs(IValueHolder valueHolder)
        {
            ValueHolder = valueHolder;
        }
    }
}
