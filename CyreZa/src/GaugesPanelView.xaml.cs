/*
 * Shows one tab's gauges: the constructor builds a view model from the tab configuration, binds it
 * after the XAML is initialised and asks it to show the gauges at once.
 */
using CyreZa.Core;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for GaugesPanelView.xaml
    /// </summary>
    public partial class GaugesPanelView : UserControl, IDisposable
    {
        private bool disposed = false;
        public IGaugeTab TabConfig;
        public GaugesPanelViewModel ViewModel;

        public GaugesPanelView(IGaugeTab tabConfig)
        {
            TabConfig = tabConfig;
            ViewModel = new GaugesPanelViewModel(tabConfig);
            InitializeComponent();
            DataContext = ViewModel;

            ShowGauges();
        }

        ~GaugesPanelView()
        {
            // The finalizer calls Dispose, and the disposed flag keeps the view model from being
            // disposed twice before the fields are cleared.
            Dispose();
        }
        public void ShowGauges()
        {
            ViewModel.ShowGauges();
        }

        public void Dispose()
        {
            if (!disposed)
            {
                ViewModel?.Dispose();
                ViewModel = null;
                TabConfig = null;
                disposed = true;
            }
        }

    }
}
