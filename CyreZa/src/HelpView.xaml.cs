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

        /// <summary>
        /// Navigates the browser to the view model's help URL (bound to Tag). WebView2.Source can't be
        /// set back to null, so an empty URL keeps the last page; the browser is hidden then.
        /// </summary>
        private void webView_TargetUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            if (System.Uri.TryCreate(webView.Tag as string, System.UriKind.Absolute, out var uri)) webView.Source = uri;
        }
    }
}
