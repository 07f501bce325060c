using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
    public partial class CanTransmitBasicView : UserControl
    {
        public CanTransmitBasicView()
        {
            InitializeComponent();
            DataContext = new CanTransmitBasicViewModel();
        }

        /// <summary>
        /// Transmits begin on each Loaded of the view.
        /// </summary>
        private void CanTransmitBasicViewOnLoaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as CanTransmitBasicViewModel;
            vm?.StartTransmits();
        }

        /// <summary>
        /// Transmits stop when the view is unloaded or its window closes, and start again on the
        /// next Loaded.
        /// </summary>
        private void CanTransmitBasicViewOnUnloaded(object sender, RoutedEventArgs e)
        {
            (DataContext as CanTransmitBasicViewModel)?.StopTransmits();
        }
    }
}
