/*
 * Wraps a DisplayableException for handlers; the exception is fixed once constructed, since its
 * setter is private.
 */
using System;

namespace CyreZa.Core
{
    public class DisplayableExceptionEventArgs : EventArgs
    {
        public DisplayableException DisplayableException { get; private set; }

        public DisplayableExceptionEventArgs(DisplayableException displayableException)
        {
            DisplayableException = displayableException;
        }
    }
}
