/*
 * Code-behind for a chromeless window that builds its view model from the given Mtc and the chart
 * control, and binds the view to it. The view's Loaded and Unloaded events are passed on to the
 * view model. The Apply button calls the view model's Apply. The window closes when the Close
 * button is clicked or Escape is pressed.
 */
using System.Windows;
using System.Windows.Input;
using Syncfusion.Windows.Shared;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for ClutchGeometryToolView.xaml
    /// </summary>
    public partial class ClutchGeometryToolView : ChromelessWindow
    {
        private ClutchGeometryToolViewModel _viewModel;

        public ClutchGeometryToolView(CyreZa.Core.Mtc mtc)
        {
            InitializeComponent();

            // This must come after InitializeComponent, because the chart field is only created by
            // it and the view model would otherwise receive null.
            _viewModel  = new ClutchGeometryToolViewModel(mtc, chart);
            DataContext = _viewModel;
            Loaded += OnViewLoaded;
            Unloaded += OnViewUnloaded;

            // PreviewKeyDown is a tunnelling event, so the window sees Escape before any focused
            // child control can handle it.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if( e.Key == Key.Escape )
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

        private void OnApplyClicked(object sender, RoutedEventArgs e)
        {
            _viewModel.Apply();
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
