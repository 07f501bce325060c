using System.Windows.Controls;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for CodeEditorView.xaml
    /// </summary>
    public partial class CodeEditorView : UserControl
    {
        /// <summary>
        /// The view model (CodeEditorViewModel) is wired by the view model locator.
        /// </summary>
        public CodeEditorView()
        {
            InitializeComponent();
        }
    }
}
