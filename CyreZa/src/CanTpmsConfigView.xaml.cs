/*
 * Hosts a configuration view backed by a CanTpmsConfigViewModel that it creates itself and sets as
 * its DataContext. The view's Loaded and Unloaded events are forwarded to the view model's
 * OnLoaded and OnUnloaded. OK applies the edits and then closes, while Cancel and the Escape key
 * close without applying.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Valvario.Common;
using Valvario.Wpf;
using CyreZa.Core;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for CanTpmsConfigView.xaml
    /// </summary>
    public partial class CanTpmsConfigView
    {
        private CanTpmsConfigViewModel _viewModel;

        public CanTpmsConfigView()
        {
            InitializeComponent();
            _viewModel = new CanTpmsConfigViewModel();
            DataContext = _viewModel;

            Loaded += OnViewLoaded;
            Unloaded += OnViewUnloaded;
            PreviewKeyDown += OnPreviewKeyDown;

        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape behaves like Cancel: it closes without calling Apply.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel?.OnUnloaded();
        }

        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel?.OnLoaded();
        }

        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            // Apply runs before Close, so OK is the only path that applies edits.
            _viewModel.Apply();
            Close();
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
