/*
 * Holds the help URL for a navigation item; this class does not derive from EventArgs.
 */
namespace CyreZa.Core
{
    public class HelpEventArgs
    {
        public string NavItemHelpUrl { get; set; }

        public HelpEventArgs()
        {
        }
    }
}
