/*
 * Code-behind of the CAN signal edit view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CyreZa
{
    public partial class CanSignalEditView : UserControl
    {
        public CanSignalEditView()
        {
            InitializeComponent();
        }
    }
}
