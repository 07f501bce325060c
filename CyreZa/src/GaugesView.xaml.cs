/*
 * Hosts the gauges screen, creating its view model before InitializeComponent and passing the
 * control's Loaded and Unloaded events on to the view model's matching methods.
 */
using CyreZa.Core;
using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
	/// <summary>
	/// Interaction logic for GaugesView.xaml
	/// </summary>
	public partial class GaugesView : UserControl
	{
		public GaugesViewModel ViewModel;
		public GaugesView()
		{
			ViewModel = new GaugesViewModel();
			InitializeComponent();
			DataContext = ViewModel;
        }

		private void GaugesView_Loaded(object sender, RoutedEventArgs e)
        {
			ViewModel.OnLoaded();
		}
		private void GaugesView_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.OnUnloaded();
        }
	}
}
