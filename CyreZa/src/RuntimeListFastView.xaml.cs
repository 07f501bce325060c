using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for RuntimeListFastView.xaml
    /// </summary>
    public partial class RuntimeListFastView : UserControl
    {
        /// <summary>
        /// The view model is wired by region navigation (MainModule pairs it with RuntimeListFastViewModel).
        /// </summary>
        public RuntimeListFastView()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            (DataContext as RuntimeListFastViewModel)?.OnLoaded();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            (DataContext as RuntimeListFastViewModel)?.OnUnloaded();
        }
    }
}
