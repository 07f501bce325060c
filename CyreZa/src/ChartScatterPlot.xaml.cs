/*
 * Hosts a scatter-plot chart whose state lives in a view model built with Factory's dialog
 * service, forwarding the control's Loaded and Unloaded events to it and disposing it at most
 * once.
 */
using CyreZa.Core;

using SciChart.Data.Model;

using System;
using System.Windows;
using System.Windows.Controls;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for ChartScatterPlot.xaml
    /// </summary>
    public partial class ChartScatterPlot : UserControl, IDisposable
    {
        bool disposed = false;
        
        public ChartScatterPlotViewModel VM;

        public ILoggingLayoutItem? LayoutItem
        {
            get => VM?.LayoutItem;
            // The getter returns null when VM is null, but the setter writes straight through to
            // VM.
            set => VM.LayoutItem = value;
        }

        public ChartScatterPlot()
        {
            InitializeComponent();
            VM = new ChartScatterPlotViewModel(Factory.Dialogs);
            DataContext = VM;
        }

        private void Ctrl_ChartScatterPlot_Loaded(object sender, RoutedEventArgs e)
        {
            VM?.OnLoaded();
        }
        private void Ctrl_ChartScatterPlot_Unloaded(object sender, RoutedEventArgs e)
        {
            VM?.OnUnloaded();
        }

        public void Dispose()
        {
            // The disposed flag turns repeated Dispose calls into no-ops.
            if (!disposed)
            {
                VM?.Dispose();
                disposed = true;
            }
        }
    }
}
