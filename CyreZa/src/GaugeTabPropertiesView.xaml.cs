using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Gauge tab properties dialog over GaugeTabPropertiesViewModel.
    /// </summary>
    public partial class GaugeTabPropertiesView : ChromelessWindow
    {
        private readonly GaugeTabPropertiesViewModel _viewModel = new GaugeTabPropertiesViewModel();

        public GaugeTabPropertiesView(IGaugeTab tab, GaugesLayout layout)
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
