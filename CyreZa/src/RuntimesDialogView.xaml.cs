/*
 * Forwards window lifecycle events and the Left and Right arrow keys to a RuntimesDialogViewModel
 * taken from the DataContext, which whoever creates the window must assign.
 */
using CyreZa.Core;
using System.Windows;
using System.Windows.Input;

namespace CyreZa
{
    public partial class RuntimesDialogView
    {
        RuntimesDialogViewModel _viewModel { get; set; }
        public RuntimesDialogView()
        {
            InitializeComponent();
        }

        private void RuntimesDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a RuntimesDialogViewModel at load time, _viewModel stays null
            // and every forwarded call does nothing.
            if (DataContext is RuntimesDialogViewModel vm)
                _viewModel = vm;
            _viewModel?.OnLoaded();
        }

        private void RuntimesDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            _viewModel?.OnUnloaded();
        }

        private void RuntimesDialog_Closed(object sender, System.EventArgs e)
        {
            _viewModel?.OnClosed();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left)
            {
                _viewModel?.NextTabLeft();
                // Marking the key handled in the preview phase keeps the focused control from also
                // acting on the arrow.
                e.Handled = true;
            }
            if (e.Key == Key.Right)
            {
                _viewModel?.NextTabRight();
                e.Handled = true;
            }
        }
    }
}
