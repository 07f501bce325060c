/*
 * Edits a scatter plot's properties in a dialog: the view model is initialised with the chart
 * before becoming the DataContext, gets Loaded and Unloaded passed on, and decides on OK whether
 * the dialog may close.
 */
using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Scatter plot properties dialog over ScatterPlotPropertiesViewModel.
    /// </summary>
    public partial class ScatterPlotPropertiesView : ChromelessWindow
    {
        private readonly ScatterPlotPropertiesViewModel _viewModel = new ScatterPlotPropertiesViewModel();

        public ScatterPlotPropertiesView(ILoggingChart chart)
        {
            InitializeComponent();
            _viewModel.Init(chart);
            DataContext = _viewModel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel.OnLoaded();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.OnUnloaded();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // The dialog stays open when the view model refuses the entries.
            if (_viewModel.ButtonOK())
            {
                // Setting DialogResult closes the modal window and returns true to ShowDialog.
                DialogResult = true;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // The view model is told before the dialog closes with false.
            _viewModel.ButtonCancel();
            DialogResult = false;
        }
    }
}
