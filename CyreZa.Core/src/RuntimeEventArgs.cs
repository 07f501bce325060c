/*
 * Carries a runtime to handlers; it is fixed once constructed, since its setter is private.
 */
using System;

namespace CyreZa.Core
{
    public class RuntimeEventArgs : EventArgs
    {
        public IRuntime Runtime { get; private set; }

        public RuntimeEventArgs(IRuntime runtime)
        {
            Runtime = runtime;
        }
    }
}
