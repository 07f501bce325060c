/*
 * Dialog window whose view model is built from the given device and set as its data context. The
 * window's Loaded and Unloaded events are forwarded to the view model. The OK button calls the
 * view model's OnButtonOk before closing, while Cancel closes without calling it, so only OK
 * applies the dialog's changes through the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Shared;
using CyreZa.Core;

namespace CyreZa
{
    /// <summary>
    /// Dialog for configuring which variables are logged
    /// </summary>
    public partial class DataLoggerSetupView : ChromelessWindow
    {
        private readonly DataLoggerSetupViewModel _viewModel;

        public DataLoggerSetupView(IValvarioDevice device)
        {
            InitializeComponent();

            _viewModel = new DataLoggerSetupViewModel(device);
            DataContext = _viewModel;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel.OnLoaded();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.OnUnloaded();
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            _viewModel.OnButtonOk();
            Close();
        }

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
