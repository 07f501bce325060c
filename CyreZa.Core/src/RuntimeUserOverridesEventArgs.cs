/*
 * Carries a set of runtime user overrides, given at construction or set later; this class does not
 * derive from EventArgs.
 */
namespace CyreZa.Core
{
    public class RuntimeUserOverridesEventArgs
    {
        public RuntimeUserOverrides UserOverrides { get; set; }


        public RuntimeUserOverridesEventArgs()
        {
        }

        public RuntimeUserOverridesEventArgs(RuntimeUserOverrides userOverrides)
        {
            UserOverrides = userOverrides;
        }

    }
}
