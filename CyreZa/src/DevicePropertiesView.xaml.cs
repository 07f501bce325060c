/*
 * Shows a device's details in a dialog: the view model gets the device before it becomes the
 * DataContext, and its close requests, heard only while the window is loaded, set DialogResult.
 */
using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;
using Valvario.Common;

namespace CyreZa
{
    /// <summary>
    /// Device information dialog over DevicePropertiesViewModel.
    /// </summary>
    public partial class DevicePropertiesView : ChromelessWindow
    {
        private readonly DevicePropertiesViewModel _viewModel = new DevicePropertiesViewModel();

        public DevicePropertiesView(IDevice device)
        {
            InitializeComponent();
            _viewModel.Init(device);
            DataContext = _viewModel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribed first, so a close request raised inside OnLoaded still reaches the
            // window.
            _viewModel.DialogCloseRequested += OnDialogCloseRequested;
            _viewModel.OnLoaded();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.OnUnloaded();
            _viewModel.DialogCloseRequested -= OnDialogCloseRequested;
        }

        private void OnDialogCloseRequested(object? sender, DialogEventArgs e)
        {
            // Any button other than OK gives false; either value closes a modal window.
            DialogResult = e.DialogResult == DialogThreeButtons.OK;
        }
    }
}
