using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Logging tab properties dialog over LoggingTabPropertiesViewModel; a null tab creates a new tab.
    /// </summary>
    public partial class LoggingTabPropertiesView : ChromelessWindow
    {
        private readonly LoggingTabPropertiesViewModel _viewModel = new LoggingTabPropertiesViewModel();

        public LoggingTabPropertiesView(ILoggingTab tab, LoggingLayout layout)
        {
            InitializeComponent();
            _viewModel.Init(tab, layout);
            DataContext = _viewModel;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // The dialog stays open when the view model refuses the entries.
            if (_viewModel.ButtonOK())
            {
                DialogResult = true;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            _viewModel.ButtonCancel();
            DialogResult = false;
        }
    }
}
