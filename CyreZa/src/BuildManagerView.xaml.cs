/*
 * Window code-behind that creates a BuildManagerViewModel for the given device, binds it as
 * DataContext and forwards the window's Loaded and Unloaded events to it; the close button just
 * closes the window.
 */
using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Lists the application builds the build server enables for the device.
    /// </summary>
    public partial class BuildManagerView : ChromelessWindow
    {
        private readonly BuildManagerViewModel _viewModel;

        public BuildManagerView(IValvarioDevice device)
        {
            InitializeComponent();
            _viewModel = new BuildManagerViewModel(device);
            DataContext = _viewModel;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Awaited so the load work runs without blocking the window.
            await _viewModel.OnLoaded();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.OnUnloaded();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
