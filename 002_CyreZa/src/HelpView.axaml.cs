using System.Windows.Controls;
using CyreZa.Core;
using Microsoft.Web.WebView2.Core;

namespace CyreZa
{
    /// <summary>
    /// A view that contains WebView2
    /// </summary>
    public partial class HelpView : UserControl
    {
        #region Data
        private HelpViewModel _viewModel;
        #endregion

        /// <summary>
        /// Default Constructor
        /// </summary>
        public HelpView()
        {
            InitializeComponent();
            // This runs before any DataContext is inherited from a parent, so the field may be
            // null.
            _viewModel = this.DataContext as HelpViewModel;
        }
    }
}
