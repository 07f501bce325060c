using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// CAN adapter configuration over TorriTiaConfigViewModel; OK applies the settings.
    /// </summary>
    public partial class TorriTiaConfigView : ChromelessWindow
    {
        private readonly TorriTiaConfigViewModel _viewModel = new TorriTiaConfigViewModel();

        public TorriTiaConfigView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // The settings are applied before the window closes. Cancel closes without applying
            // anything.
            _viewModel.Apply();
            DialogResult = true;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
