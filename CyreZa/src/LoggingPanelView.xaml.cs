/*
 * Creates its own LoggingPanelViewModel as DataContext, exposes the view model's layout item, and
 * reports the current size of the grid's first column and first row. Dispose disposes the view
 * model once.
 */
using System;
using CyreZa.Core;

namespace CyreZa
{
    public partial class LoggingPanelView : System.Windows.Controls.UserControl, System.IDisposable
    {
        private bool _disposed = false;
        private LoggingPanelViewModel VM;
        public ILoggingLayoutItem LayoutItem
        {
            get => VM?.LayoutItem;
            set => VM.LayoutItem = value;
        }

        /// <summary>
        /// Returns NaN when there is no grid or it has no columns; ActualWidth stays 0 until WPF
        /// has laid out the grid.
        /// </summary>
        public double SplitWidth
        {
            get
            {
                double splitWidth = double.NaN;
                if (grid?.ColumnDefinitions?.Count > 0)
                {
                    splitWidth = grid.ColumnDefinitions[0].ActualWidth;
                }
                return splitWidth;
            }
        }

        /// <summary>
        /// Returns NaN when there is no grid or it has no rows, otherwise the first row's rendered
        /// height.
        /// </summary>
        public double SplitHeight
        {
            get
            {
                double splitHeight = double.NaN;
                if (grid?.RowDefinitions?.Count > 0)
                {
                    splitHeight = grid.RowDefinitions[0].ActualHeight;
                }
                return splitHeight;
            }
        }

        public LoggingPanelView()
        {
            InitializeComponent();
            this.VM = new LoggingPanelViewModel();
            this.DataContext = VM;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            
            // The view model is disposed only on the first call.
            VM?.Dispose();
            
            _disposed = true;
        }
    }
}
