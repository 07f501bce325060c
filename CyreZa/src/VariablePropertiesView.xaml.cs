using System.Windows.Controls;

namespace CyreZa
{
    /// <summary>
    /// Dialog content for a variable's properties (Prism dialog "VariablePropertiesView", view
    /// model VariablePropertiesViewModel).
    /// </summary>
    public partial class VariablePropertiesView : UserControl
    {
        public VariablePropertiesView()
        {
            InitializeComponent();
        }
    }
}
