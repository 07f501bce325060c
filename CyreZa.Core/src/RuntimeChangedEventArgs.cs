/*
 * Holds an IRuntime passed at construction; this class does not derive from EventArgs.
 */
namespace CyreZa.Core
{
    public class RuntimeChangedEventArgs
    {
        private IRuntime Runtime { get; set; }

        public RuntimeChangedEventArgs(IRuntime runtime)
        {
            Runtime = runtime;
        }


    }
}
