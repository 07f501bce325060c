using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Gauge properties dialog over GaugePropertiesViewModel.
    /// </summary>
    public partial class GaugePropertiesView : ChromelessWindow
    {
        private readonly GaugePropertiesViewModel _viewModel = new GaugePropertiesViewModel();

        public GaugePropertiesView(IGauge gauge)
        {
            InitializeComponent();
            _viewModel.Init(gauge);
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
