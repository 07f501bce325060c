using System.Windows.Controls;

namespace CyreZa
{
    /// <summary>
    /// Dialog content listing runtimes, variables or status lists (Prism dialog "ObjectListView",
    /// view model ObjectListViewModel).
    /// </summary>
    public partial class ObjectListView : UserControl
    {
        public ObjectListView()
        {
            InitializeComponent();
        }
    }
}
