/*
 * Edits or creates a runtime in a dialog; the view model is initialised before becoming the
 * DataContext, and its close requests, heard only between Loaded and Unloaded, set DialogResult.
 */
using System.Windows;
using CyreZa.Core;
using Syncfusion.Windows.Shared;
using Valvario.Common;

namespace CyreZa
{
    /// <summary>
    /// Runtime properties dialog over RuntimePropertiesViewModel; a null runtime with createNew
    /// set creates a new runtime.
    /// </summary>
    public partial class RuntimePropertiesView : ChromelessWindow
    {
        private readonly RuntimePropertiesViewModel _viewModel = new RuntimePropertiesViewModel();

        public RuntimePropertiesView(IRuntime? runtime, bool createNew)
        {
            InitializeComponent();
            _viewModel.Init(runtime, createNew);
            DataContext = _viewModel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribed before OnLoaded runs, so a close request raised while loading is caught.
            _viewModel.DialogCloseRequested += OnDialogCloseRequested;
            _viewModel.OnLoaded();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.OnUnloaded();
            // Removed after OnUnloaded, so the view model keeps no handler on the closed window.
            _viewModel.DialogCloseRequested -= OnDialogCloseRequested;
        }

        private void OnDialogCloseRequested(object? sender, DialogEventArgs e)
        {
            DialogResult = e.DialogResult == DialogThreeButtons.OK;
        }
    }
}
