using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for InputConfigView.xaml
    /// </summary>
    public partial class InputConfigView : UserControl
    {

        /// <summary>
        /// Markup only; this view has no code behind.
        /// </summary>
        public InputConfigView()
        {
            InitializeComponent();
        }

    }
}
