/*
 * Code-behind for a user control whose content comes entirely from XAML.
 */
using System.Windows.Controls;

namespace CyreZa
{
    public partial class CanMessageEditView : UserControl
    {
        public CanMessageEditView()
        {
            InitializeComponent();
        }
    }
}
